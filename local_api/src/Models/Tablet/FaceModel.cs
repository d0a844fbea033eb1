namespace local_api.Models.Tablet;

/// <summary>
/// One face as the tablet reports it; UserId is empty when the face was not recognized.
/// </summary>
public class FaceModel
{
    public bool Recognized { get; set; }
    public string? Name { get; set; }
    public string? Image { get; set; }
    public double Temperature { get; set; }
    public string? UserId { get; set; }
    public string? PersonId { get; set; }
    public string? Gender { get; set; }
    public string? Role { get; set; }
    public List<UserImageWithNumber>? Photos { get; set; }
}
