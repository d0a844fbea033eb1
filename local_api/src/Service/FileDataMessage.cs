using local_api.Service.Abstract;

namespace local_api.Service;

/// <summary>
/// A file sent over TCP, its content as base64.
/// </summary>
public class FileDataMessage : IFileDataMessage
{
    public string fileName { get; set; }
    public string fileData { get; set; }
}
