namespace local_api.Models.Tablet;

/// <summary>
/// Command for the alcotester, serialized as {"success": value}.
/// </summary>
public class JsonSuccess<T>(T success)
{
    public T success { get; set; } = success;
}
