/*
 * Stores a role as an integer id and a name string.
 */
namespace local_api.Models.Database;

public class Roles
{
    public int Id { get; set; }
    public string Name { get; set; }
}
