/*
 * Report period from Start to End, plus mail and Telegram switches.
 */
namespace local_api.Models.Report;

public class ReportModel
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool SendMail { get; set; }
    public bool SendTelegram { get; set; }
}
