namespace local_api.Models.Tablet;

/// <summary>
/// Body the tablet posts to CycleStart; lower-case names match its JSON keys.
/// </summary>
public class TabletEventModel
{
    public FaceModel[] faces { get; set; }
    public bool isTest { get; set; }
}
