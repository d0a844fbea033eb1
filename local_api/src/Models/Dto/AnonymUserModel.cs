namespace local_api.Models.Dto;

/// <summary>
/// Row of GetAnonymUsers: an unidentified face and the link to its photo.
/// </summary>
public class AnonymUserModel
{
    public int Id { get; set; }
    public string UrlFoto { get; set; }
    public DateTime DateTime { get; set; }
}
