/*
 * Links a video file path to a history event by id, with a sync flag, a recording time and an
 * optional send time.
 */
namespace local_api.Models.Database;

public class HistoryVideo
{
    public int Id { get; set; }
    public int HistoryEventId { get; set; }
    /// <summary>
    /// This nullable reference can stay unset even when HistoryEventId holds a value.
    /// </summary>
    public HistoryEvent? HistoryEvent { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public bool Synchronized { get; set; }
    public DateTime VideoDateTime { get; set; }
    public DateTime? SentTime { get; set; }
}
