namespace local_api.Models.Tablet;

public class ImageModel
{
    /// <summary>
    /// Lower-case property names mirror the JSON keys of an image.
    /// </summary>
    public string pose { get; set; }
    public string format { get; set; }
    public string data { get; set; }
}
