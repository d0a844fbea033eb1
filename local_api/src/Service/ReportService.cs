/*
 * Opens its own service scope and loads today's events together with their users. It writes one
 * header row and then one row per event into a single worksheet, and returns the saved workbook as
 * bytes. Nothing is written to disk.
 */
using ClosedXML.Excel;
using local_api.Data.Database;
using local_api.Models.Database;
using local_api.Service.Abstract;

namespace local_api.Service;

/// <summary>
/// Builds the xlsx report of today's pass events, leaving out removed users as GetJsonReport does.
/// </summary>
public class ReportService : IReportService
{
    /// <summary>
    /// The order of these eight names must match the cell columns 1 to 8 written in the loop below.
    /// </summary>
    private static readonly string[] Header =
        ["RecordId", "CardId", "Name", "Role", "Temperature", "Alcohol", "DateTime", "Status"];

    public async Task<byte[]> GenerateXlsxReport()
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Takes local midnight and converts it to UTC for comparison with the stored timestamps.
        // For example, at UTC+3 the cutoff is 21:00 UTC on the previous day.
        var today = DateTime.Today.ToUniversalTime();

        var events = await dbContext.HistoryEvents
            .Include(x => x.User)
            .Where(x => x.DateTime >= today && x.User.Status != UserStatus.Removed)
            .OrderBy(x => x.Id)
            .ToListAsync();

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Report");
        for (var column = 0; column < Header.Length; column++)
            sheet.Cell(1, column + 1).Value = Header[column];

        // Row 1 holds the header, so data starts at row 2.
        var row = 2;
        foreach (var e in events)
        {
            sheet.Cell(row, 1).Value = e.Id;
            sheet.Cell(row, 2).Value = e.UserId;
            sheet.Cell(row, 3).Value = e.User.Name;
            sheet.Cell(row, 4).Value = e.User.Role;
            sheet.Cell(row, 5).Value = e.Temperature;
            sheet.Cell(row, 6).Value = e.Alcohol;
            // Stored times are UTC; they are shown here in the server's local time.
            sheet.Cell(row, 7).Value = e.DateTime.ToLocalTime();
            // Writes the enum name rather than the integer stored in the database.
            sheet.Cell(row, 8).Value = e.Status.ToString();
            row++;
        }
        sheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        // The workbook is saved into memory and the bytes are copied out before both the stream
        // and the workbook are disposed.
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}
