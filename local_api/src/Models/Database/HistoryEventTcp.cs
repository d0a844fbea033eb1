/*
 * Describes a flattened event form that carries the user name, role and complex name inline, and
 * unlike HistoryEvent it stores Temperature as a double.
 */
namespace local_api.Models.Database;

public class HistoryEventTcp
{
    public string Name { get; set; }
    public string UserId { get; set; }
    public double Temperature { get; set; }
    public string Role { get; set; }
    public double Alcohol { get; set; }
    public DateTime DateTime { get; set; }
    public string ComplexName { get; set; }
}
