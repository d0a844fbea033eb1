/*
 * Marks a user by id; the row is deleted with that user.
 */
namespace local_api.Models.Database;

public class UserThatTriedToSpoof
{
    public int Id { get; set; }
    public string UserId { get; set; }
    public User User { get; set; }
}
