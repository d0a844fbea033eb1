/*
 * Splits the name into last, first and patronymic parts and holds the reading as a decimal, while
 * HistoryEvents stores it as double precision; ManyFaces matches that table's column.
 */
namespace local_api.Models.Dto;

/// <summary>
/// Pass event as sent to the notification channels.
/// </summary>
public class AlcoEventDto
{
    public int InnerId { get; set; }
    public string LastName { get; set; }
    public string FirstName { get; set; }
    public string Patronymic { get; set; }
    public string Role { get; set; }
    public string IdCard { get; set; }
    public decimal AlcoholValue { get; set; }
    public bool IsDrunkNotification { get; set; }
    public string Hostname { get; set; }
    public DateTime Timestamp { get; set; }
    public bool ManyFaces { get; set; }
}
