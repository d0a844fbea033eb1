/*
 * Pairs a HistoryVideo record with a ClientModel in one payload.
 */
using local_api.Models.Database;
using local_api.Models.Event;

namespace local_api.Models.Dto;

public class SaveVideoDto
{
    public HistoryVideo HistoryVideo { get; set; }
    public ClientModel Client { get; set; }
}
