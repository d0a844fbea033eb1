/*
 * Names a target user and photos with slot numbers; both fields are nullable.
 */
namespace local_api.Models.Dto;

public class AddPhotosToUserRequest
{
    public string? UserId { get; set; }
    public List<UserImageWithNumber>? Photos { get; set; }
}
