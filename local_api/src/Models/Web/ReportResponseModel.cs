namespace local_api.Models.Web;

/// <summary>
/// One row of the JSON report.
/// </summary>
public class ReportResponseModel
{
    public int RecordId { get; set; }
    public string CardId { get; set; }
    public string Name { get; set; }
    public string Role { get; set; }
    public string Temperature { get; set; }
    public double Alcohol { get; set; }
}
