/*
 * The do-while loop makes the first check at once, before the first tick; a failing check is
 * logged and the loop goes on, while cancellation ends it.
 */
using System.Diagnostics;
using local_api.Data.Database;

namespace local_api.Service;

/// <summary>
/// Windows only: every hour, while Settings.EnableAutoUpdate is on, runs
/// Scripts/windowsUpdateScript.ps1 with the current version and logs its exit code.
/// </summary>
public class UpdateAutomaticService(ILogger<UpdateAutomaticService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        do
        {
            try
            {
                var settings = await DbWork.GetSettings();
                if (settings is { EnableAutoUpdate: true })
                {
                    // ArgumentList passes each item as its own argument, so a path with spaces
                    // needs no quoting; the version follows the -File path, so PowerShell hands it
                    // to the script as the script's first argument.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        ArgumentList =
                        {
                            "-NoProfile", "-ExecutionPolicy", "Bypass", "-File",
                            Path.Combine(Directory.GetCurrentDirectory(), "Scripts", "windowsUpdateScript.ps1"),
                            settings.Version
                        },
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    using var process = Process.Start(startInfo)!;
                    // The wait honours the stop token, so shutdown ends it with an
                    // OperationCanceledException that the catch filter lets through; the script
                    // process itself is not killed.
                    await process.WaitForExitAsync(stoppingToken);
                    logger.LogInformation("UpdateAutomaticService: update script exited with {Code}", process.ExitCode);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "UpdateAutomaticService: update failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
