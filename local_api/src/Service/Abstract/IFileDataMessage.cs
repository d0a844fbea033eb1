/*
 * Describes a message that carries a file name and file content, both as strings.
 */
namespace local_api.Service.Abstract
{
    public interface IFileDataMessage
    {
        string fileName { get; set; }
        string fileData { get; set; }
    }
}
