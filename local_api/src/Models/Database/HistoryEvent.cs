/*
 * Stores one history record: a user link, a temperature kept as text, an alcohol value, a status
 * and a time, plus sync and multi-face flags.
 */
namespace local_api.Models.Database;

public class HistoryEvent
{
    public int Id { get; set; }
    public User User { get; set; }
    public string? UserId { get; set; }
    public string? Temperature { get; set; }
    public double Alcohol { get; set; }
    public EventStatus Status { get; set; }
    public DateTime DateTime { get; set; }
    public bool Synchronized { get; set; }
    public bool ManyFaces { get; set; }
}
