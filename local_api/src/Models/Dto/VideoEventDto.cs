/*
 * Pairs an event's InnerId with a video file path that defaults to an empty string.
 */
namespace local_api.Models.Dto;

public class VideoEventDto
{
    public int InnerId { get; set; }
    public string FilePath { get; set; } = string.Empty;
}
