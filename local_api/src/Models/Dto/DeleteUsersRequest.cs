/*
 * Carries a list of user id strings, and with no initializer the list starts null.
 */
namespace local_api.Models.Dto;

public class DeleteUsersRequest
{
    public List<string> UserIds { get; set; }
}
