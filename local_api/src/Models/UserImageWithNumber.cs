namespace local_api.Models;

/// <summary>
/// A base64 photo and its slot number.
/// </summary>
public class UserImageWithNumber
{
    public string? Image { get; set; }
    public int Number { get; set; }
}
