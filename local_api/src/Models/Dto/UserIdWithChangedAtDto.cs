/*
 * Pairs a user's text id with a change timestamp.
 */
namespace local_api.Models.Dto;

public class UserIdWithChangedAtDto
{
    public string Id { get; set; }
    public DateTime ChangedAt { get; set; }
}
