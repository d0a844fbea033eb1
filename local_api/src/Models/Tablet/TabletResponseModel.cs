namespace local_api.Models.Tablet;

/// <summary>
/// Face terminal answer; status 0 means success.
/// </summary>
public class TabletResponseModel
{
    public int status { get; set; }
    public TabletResponseData data { get; set; }
}

public class TabletResponseData
{
    public string PersonId { get; set; }
}
