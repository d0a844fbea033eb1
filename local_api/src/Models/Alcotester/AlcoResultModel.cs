/*
 * Groups a startTest string with one AnalyzerStatModel and an array of further AnalyzerStatModel
 * entries.
 */
namespace local_api.Models.Alcotester;

public class AlcoResultModel
{
    public string startTest { get; set; }
    public AnalyzerStatModel AnalyzerStat { get; set; }
    public AnalyzerStatModel[] Result { get; set; }
}
