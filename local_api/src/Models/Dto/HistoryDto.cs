/*
 * Defines an event transfer shape that holds the sending ClientModel and an InnerId next to fields
 * matching HistoryEvent, and UserId and Temperature start as empty strings rather than null.
 */
using local_api.Models.Database;
using local_api.Models.Event;

namespace local_api.Models.Dto;

public class HistoryDto
{
    public ClientModel Client { get; set; }
    public int InnerId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Temperature { get; set; } = string.Empty;
    public double Alcohol { get; set; }
    public EventStatus Status { get; set; }
    public DateTime DateTime { get; set; }
    public bool ManyFaces { get; set; }
}
