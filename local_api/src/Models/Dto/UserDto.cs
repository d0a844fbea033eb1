/*
 * Defines the user shapes used for transfer. UserDto is the full form, with a terminal id, a sync
 * flag, history events and photos. UserSyncDto is a leaner form that drops those links and adds
 * HostName. Two wrappers pair either user form with numbered images, and TurniketPropertiesDto
 * holds arrays that mirror the extra-property and role lists in Settings. In both user forms the
 * extra properties start as empty strings, while the other strings and all the lists start null.
 */
using local_api.Models.Database;

namespace local_api.Models.Dto;

public class TurniketPropertiesDto 
{ 
    public string[] ExtraProperty1 { get; set; }
    public string[] ExtraProperty2 { get; set; }
    public string[] ExtraProperty3 { get; set; }
    public string[] Roles {  get; set; }
}

public class UserDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Sex { get; set; }
    public string IdTerminal { get; set; }
    public bool Synchronized { get; set; }
    public string Role { get; set; }
    public string ExtraProperty1 { get; set; } = string.Empty;
    public string ExtraProperty2 { get; set; } = string.Empty;
    public string ExtraProperty3 { get; set; } = string.Empty;
    public UserStatus Status { get; set; }
    public DateTime ChangeTime { get; set; }
    /// <summary>
    /// This field is nullable, so a user with no recorded pass keeps null here.
    /// </summary>
    public DateTime? LastPassTime { get; set; }
    public List<HistoryEvent> HistoryEvents { get; set; }
    public List<UserImageWithNumber> Photos { get; set; }
}

public class UserSyncDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Sex { get; set; }
    public string Role { get; set; }
    public string ExtraProperty1 { get; set; } = string.Empty;
    public string ExtraProperty2 { get; set; } = string.Empty;
    public string ExtraProperty3 { get; set; } = string.Empty;
    public string HostName { get; set; }
    public UserStatus Status { get; set; }
    public DateTime ChangeTime { get; set; }
}

public class UserWithImages
{
    public User User { get; set; }
    public List<UserImageWithNumber> ImagesWithNumber { get; set; }
}

public class UserWithImagesSyncDto
{
    public UserSyncDto User { get; set; }
    public List<UserImageWithNumber> ImagesWithNumber { get; set; }
}
