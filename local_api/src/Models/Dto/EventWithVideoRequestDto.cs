/*
 * Bundles one HistoryDto event and one SaveVideoDto into a single request body.
 */
namespace local_api.Models.Dto;

public class EventWithVideoRequestDto 
{
    public HistoryDto Event { get; set; }
    public SaveVideoDto Video { get; set; }
}
