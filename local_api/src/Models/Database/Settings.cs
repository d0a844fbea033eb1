/*
 * Holds one flat set of device configuration: device addresses, feature switches with their target
 * addresses, sync timing and state, alcotester details, turnstile-opening rules and host identity.
 * Most strings default to an empty string, so a fresh instance has null text only in
 * AlcotesterAddress, TabletAddress and HostName. EnableTerminal is the only flag that starts true,
 * and every other flag starts false.
 */
namespace local_api.Models.Database;

public class Settings
{
    public int Id { get; set; }
    public string AlcotesterAddress { get; set; }
    public string TabletAddress { get; set; }
    public bool EnableTemperature { get; set; }
    public bool EnableAlcohol { get; set; }
    public int TimeOut { get; set; }
    public bool EnableTelegram { get; set; }
    public string TelegramAddress { get; set; } = string.Empty;
    public bool EnableSmtp { get; set; }
    public string SmtpServerAddress { get; set; } = string.Empty;
    public int SmtpServerPort { get; set; }
    public string SmtpServerSendTo { get; set; } = string.Empty ;
    public string SmtpServerUser { get; set; } = string.Empty;
    public string SmtpServerPass { get; set; } = string.Empty;

    public bool EnableSync { get; set; } 
    public string SyncServerAddress { get; set; } = string.Empty;
    public bool EnableUsersSync { get; set; }
    public bool AllowNewRole { get; set; }
    public int SyncInterval { get; set; }
    public int UserTimeout { get; set; }
    public bool EnableTurniket { get; set; }
    public string AliasName { get; set; } = string.Empty;
    /// <summary>
    /// These sync times stay null until set, while the int and bool fields start at zero and false.
    /// </summary>
    public DateTime? SyncGetTime { get; set; }
    public DateTime? SyncSendTime { get; set; }
    public bool SyncNoneCompleted { get; set; }
    public string DatePoverka { get; set; } = string.Empty ;
    public string AlcotesterNumber { get; set; } = string.Empty;
    public int AlcoMaxValueToOpenTurniket { get; set; }
    /// <summary>
    /// The four OpenTurniketFor lists start as empty arrays rather than null, so they can be
    /// enumerated before anything assigns them.
    /// </summary>
    public string[] OpenTurniketForExtraProperty1 { get; set; } = Array.Empty<string>();
    public string[] OpenTurniketForExtraProperty2 { get; set; } = Array.Empty<string>();
    public string[] OpenTurniketForExtraProperty3 { get; set; } = Array.Empty<string>();
    public string[] OpenTurniketForRoles { get; set; } = Array.Empty<string>();
    public bool NewSyncEnabled { get; set; } 
    public bool EnableAutoUpdate { get; set; }
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// DateTimeOffset keeps the UTC offset with the moment, unlike the DateTime fields above.
    /// </summary>
    public DateTimeOffset? ChangeTimeUtc { get; set; }
    public string ComputerLocalIp { get; set; } = string.Empty;
    public string RouterExternalIp { get; set; } = string.Empty;
    public string HostName { get; set; }
    public bool AnonymousMode { get; set; }
    public bool EnableTerminal { get; set; } = true;
}
