/*
 * One photo of a user, kept in a numbered slot and deleted along with that user.
 */
namespace local_api.Models.Database;

public class UserPhoto
{
    public int Id { get; set; }
    public string UserId { get; set; }
    public User User { get; set; }
    public string Image { get; set; }
    public int ImageNumber { get; set; }
    public DateTime CreatedAt { get; set; }
}
