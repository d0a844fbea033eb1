/*
 * Pairs an integer code with a nullable double result that may be absent.
 */
namespace local_api.Models.Alcotester;

public class AnalyzerStatModel
{
    public int Code { get; set; }
    public double? Result { get; set; }
}
