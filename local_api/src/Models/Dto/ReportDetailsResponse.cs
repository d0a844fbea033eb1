/*
 * Returns the DatePoverka and AlcotesterNumber strings, and Settings holds both of these fields as
 * well.
 */
namespace local_api.Models.Dto;

public class ReportDetailsResponse
{
    public string DatePoverka { get; set; }
    public string AlcotesterNumber { get; set; }
}
