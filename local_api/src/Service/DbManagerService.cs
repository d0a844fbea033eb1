/*
 * Runs a periodic maintenance job from static state. Initialize stores the logger and
 * configuration, starts an 8-hour timer and runs the job once at once, so it must be called before
 * anything else here. Each run deletes UnIdentifiedUser rows dated before today (UTC). It then
 * deletes .log files older than 14 days from the configured logs folder, and refreshes the
 * alcotester number, validation date and version text in settings. The handler is async void, so
 * neither Initialize nor the timer waits for a run, and runs can overlap if one lasts longer than
 * the interval.
 */
using local_api.Data.Database;
using local_api.Models.Database;
using Microsoft.EntityFrameworkCore;

namespace local_api.Service;

/// <summary>
/// Сервис, который автоматически выполняет задание в заранее определенный интервал времени.
/// </summary>

public class DbManagerService
{
    private static System.Timers.Timer _timer;
    private static Microsoft.Extensions.Logging.ILogger _logger;
    private static IConfiguration _config;
    public static void Initialize
    (
        Microsoft.Extensions.Logging.ILogger logger,
        IConfiguration config
    )
    {
        _timer = new System.Timers.Timer();
        _logger = logger;
        _config = config;
        _timer.Elapsed += new System.Timers.ElapsedEventHandler(ManageDatabase);
        // 8 hours is 28,800,000 ms.
        _timer.Interval = TimeSpan.FromHours(8).TotalMilliseconds;
        _timer.Enabled = true;
        // The immediate first run passes null sender and args, which the handler does not read.
        ManageDatabase(null, null);
    }

    private static async void ManageDatabase(object source, System.Timers.ElapsedEventArgs e)
    {
        _logger.LogInformation("ManageDatabase. Запуск удаления пользователей");
        using (var serviceScope = ServiceActivator.GetScope())
        {
            var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();
            if (dbContext != null)
            {
                // Compares only the calendar day of each stored DateTime with today's UTC date, so
                // any row from today is kept whatever its time.
                UnIdentifiedUser[] oldUnIdUsers = await dbContext
                    .UnIdentifiedUser
                    .Where(u => u.DateTime.Date < DateTime.UtcNow.Date)
                    .ToArrayAsync();
                // ToArrayAsync returns an array, so this branch is also taken when nothing
                // matched; removing an empty range saves nothing.
                if (oldUnIdUsers != null)
                {
                    _logger.LogInformation("ManageDatabase. Найдены пользователи для удаления");
                    try
                    {
                        dbContext.UnIdentifiedUser.RemoveRange(oldUnIdUsers);
                        await dbContext.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"ManageDatabase. Ошибка удаления пользователей: {ex}");
                        // A failed save ends the whole run, so log cleanup and the settings
                        // refresh are skipped until the next tick.
                        return;
                    }
                }
            }
        }

        _logger.LogInformation("ManageDatabase. Удаление пользователей выполнено успешно");

        _logger.LogInformation("ManageDatabase. Удаление логов запущено");
        string path = _config.GetValue<string>("AppSettings:LogsFolder");
        if (path != null)
        {
            if (path != string.Empty)
            {
                // The setting is treated as a file path: "logs/app.log" gives the logs folder, but
                // "logs" without a trailing separator gives the folder above it.
                string? fullPath = Path.GetDirectoryName(Path.GetFullPath(path));
                if (Directory.Exists(fullPath))
                {
                    var logs = Directory.GetFiles(fullPath ?? "", "*.log");
                    // The cutoff is midnight UTC 14 days ago; a file is deleted only when its date
                    // is strictly earlier, so a file dated exactly 14 days back is kept.
                    DateTime minDate = DateTime.UtcNow.Date.AddDays(-14);

                    foreach (string log in logs)
                    {
                        try
                        {
                            // Throws for names shorter than 12 characters; the catch below logs it.
                            var logDate = Path.GetFileName(log)!.Substring(4, 8);
                            _logger.LogInformation("ManageDatabase. Попытка удаления логов: " + log);

                            char[] only_number_text_char = Path.GetFileName(log).ToCharArray();
                            // The date comes from the first eight digits in the whole file name,
                            // read as yyyyMMdd. A name with fewer than eight digits, or digits
                            // that are not a valid date, throws and is logged by the catch.
                            string only_number_text = new string(Array.FindAll<char>(only_number_text_char, char.IsDigit));
                            string cleaned_date = only_number_text.Substring(0, 8);
                            bool delete = DateTime.ParseExact(cleaned_date, "yyyyMMdd", null) < minDate;
                            // A name with more than eight digits, such as a date and a sequence
                            // number, is judged by its date as well.
                            if (delete && File.Exists(log))
                            {
                                File.Delete(log);
                            }
                            _logger.LogInformation("ManageDatabase. Удаление логов " + log + " завершено");
                        }
                        catch (Exception er)
                        {
                            _logger.LogError($"ManageDatabase. Ошибка удаления логов: {log} : {er}");
                        }
                    }
                }
            }
        }
        _logger.LogInformation("ManageDatabase. Удаление всех логов завершено");

        // On any device error this returns fallback values, so the stored number and date are
        // overwritten either way.
        string[] settings = await AlcoBarierSettingsReporter.GetSettingsNew();
        
        string number = settings[0];
        string poverk = settings[1];


        var newsettings = await DbWork.GetSettings();
        newsettings.DatePoverka = poverk;
        newsettings.AlcotesterNumber = number;
        // The path is relative to the working directory; a missing file throws out of this async
        // void handler.
        newsettings.Version = File.ReadAllText("Scripts/version.txt");
        await DbWork.SaveSettings(newsettings);
    }

}
