/*
 * Defines a request body with camel-case names that nests an AccessInfo with an integer authType
 * and a list of ImagePayload entries, each holding one data string.
 */
namespace local_api.Models.Dto;

public class ModifyPersonRequest
{
    public int addAuthList { get; set; }
    public string personId { get; set; }
    public string userId { get; set; }
    public string name { get; set; }
    public AccessInfo accessInfo { get; set; }
    public List<ImagePayload> images { get; set; }
}

public class AccessInfo
{
    public int authType { get; set; }
}

public class ImagePayload
{
    public string data { get; set; }
}
