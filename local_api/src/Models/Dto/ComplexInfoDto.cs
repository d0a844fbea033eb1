namespace local_api.Models.Dto;

/// <summary>
/// Complex state exchanged with the sync server; filled from the Settings properties of the same
/// name.
/// </summary>
public class ComplexInfoDto
{
    public string HostName { get; set; }
    public DateTimeOffset? ChangeTimeUtc { get; set; }
    public int TimeOut { get; set; }
    public int? SyncInterval { get; set; }
    public int UsersCount { get; set; }
    public int NotSyncedVideosCount { get; set; }
    public int NotSyncedEventsCount { get; set; }
}
