/*
 * Reads the events of the half-open period [start, end) with their users through a scope of its
 * own, does the per-day arithmetic in memory, and answers an OkObjectResult with the rows sorted
 * by name.
 */
using local_api.Data.Database;
using Microsoft.AspNetCore.Mvc;

namespace local_api.Service;

/// <summary>
/// Worked time: per user and day, the time from the first to the last pass event, summed.
/// </summary>
public static class TimeManagmentService
{
    public static async Task<IActionResult> CalculateTimeWorkedAsyncPeriod(DateTime start, DateTime end)
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var events = await dbContext.HistoryEvents
            .Include(x => x.User)
            .Where(x => x.DateTime >= start && x.DateTime < end)
            .ToListAsync();

        // Example: events at 08:00 and 17:30 on one day and a single event on the next day give
        // 9.5 + 0 = 9.5 hours, since a lone event adds nothing.
        var rows = events
            .GroupBy(x => x.User)
            .Select(user => new
            {
                UserId = user.Key.Id,
                user.Key.Name,
                user.Key.Role,
                Hours = user.GroupBy(x => x.DateTime.Date)
                    .Sum(day => (day.Max(x => x.DateTime) - day.Min(x => x.DateTime)).TotalHours)
            })
            .OrderBy(x => x.Name)
            .ToList();

        return new OkObjectResult(rows);
    }
}
