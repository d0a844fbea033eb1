/*
 * Holds a generated report as a raw byte array in xslxBytes.
 */
namespace local_api.Models.Dto;

public class CsvReportResult
{
    public byte[] xslxBytes { get; set; }
}
