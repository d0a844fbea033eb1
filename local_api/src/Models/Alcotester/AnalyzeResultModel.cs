/*
 * Carries an analysis outcome in which every flag and the value are nullable, so each can be
 * absent.
 */
namespace local_api.Models.Alcotester;

public class AnalyzeResultModel
{
    public bool? Success { get; set; }
    public bool? Cleaning { get; set; }
    public bool? AccessAllow { get; set; }
    public double? Value { get; set; }
}
