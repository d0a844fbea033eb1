/*
 * Runs an external platform-specific script per recording and writes each result to a timestamped
 * .mp4 under the user's records/Tests/<name> folder. StartRecording builds the path, registers a
 * RecordingInstance in the shared list and starts RunRecordingAsync on the thread pool, then
 * returns the path at once. RunRecordingAsync reads settings to find the tablet host, starts the
 * script, and polls the instance's token every 500 ms. Once the token is cancelled it kills the
 * script if it is still running. Its finally block always unregisters the instance and disposes
 * its token source, and both sides lock the list.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace local_api.Service
{
    /// <summary>
    /// Service for automatic video recording during tests.
    /// </summary>
    public class AutomaticShortRecordingService
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Resolves to &lt;user profile&gt;/records/Tests; the constructor creates it if absent.
        /// </summary>
        private readonly string _videoFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "records",
            "Tests"
        );

        // Track active recording instances
        private readonly List<RecordingInstance> _activeRecordings = new();

        public AutomaticShortRecordingService(ILogger<AutomaticShortRecordingService> logger)
        {
            _logger = logger;
            EnsureDirectoryExists(_videoFolder);
        }

        /// <summary>
        /// Starts a new recording process. Each process is isolated.
        /// </summary>
        public string StartRecording(string name)
        {
            // The name becomes a subfolder, so spaces become underscores, e.g. "Smoke test" gives
            // records/Tests/Smoke_test.
            name = name.Replace(' ', '_');
            // The timestamp has one-second resolution, so two starts with the same name within one
            // second get the same path.
            var fileName = $"{DateTime.Now:dd-MM-yyyy-HH-mm-ss}.mp4";
            EnsureDirectoryExists(Path.Combine(_videoFolder, name));
            var filePath = Path.Combine(_videoFolder, name, fileName);

            // Create a cancellation token source for this instance
            var cts = new CancellationTokenSource();

            // Track this instance
            var recording = new RecordingInstance { FilePath = filePath, Cts = cts };
            // Removal happens on a thread-pool thread in RunRecordingAsync, so both take the lock.
            lock (_activeRecordings) _activeRecordings.Add(recording);

            // Fire and forget: don't await here
            Task.Run(() => RunRecordingAsync(filePath, cts.Token, recording));

            _logger.LogInformation(
                "AutomaticShortRecordingService: Started recording {FilePath}",
                filePath
            );
            return filePath;
        }

        private async Task RunRecordingAsync(
            string filePath,
            CancellationToken cancellationToken,
            RecordingInstance recording
        )
        {
            try
            {
                // Any OS other than Linux takes the PowerShell script; both are resolved against
                // the current working directory.
                var scriptPath = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? Path.Combine(Directory.GetCurrentDirectory(), "Scripts", "recordScript.sh")
                    : Path.Combine(
                        Directory.GetCurrentDirectory(),
                        "Scripts",
                        "windowsRecordScript.ps1"
                    );

                // Without settings the run ends before a process exists; the finally block still
                // unregisters the instance.
                var response = local_api.Data.Database.DbWork.ReadSettings();
                if (response == null)
                {
                    return;
                }
                var tabletIP = response.TabletAddress?.Split("//")[1].Split(':')[0];
                ProcessStartInfo startInfo;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // ArgumentList hands each value to the script as a separate argument, so paths
                    // with spaces need no quoting.
                    startInfo = new ProcessStartInfo
                    {
                        FileName = "sh",
                        ArgumentList = { scriptPath, filePath, tabletIP ?? string.Empty },
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                }
                else
                {
                    // Windows: Launch PowerShell script
                    startInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        ArgumentList =
                        {
                            "-NoProfile",
                            "-ExecutionPolicy",
                            "Bypass",
                            "-File",
                            scriptPath,
                            filePath,
                            tabletIP ?? string.Empty,
                        },
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                }
                using var process = new Process { StartInfo = startInfo };

                // The process is attached to the instance before it starts, so whoever holds the
                // instance can reach it.
                recording.Process = process;
                process.Start();

                // Cancellation is polled rather than awaited, so the kill follows a cancel by up
                // to half a second.
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(500);
                }

                // If the script has already ended on its own, Kill is skipped.
                if (!process.HasExited)
                {
                    process.Kill();
                }

                _logger.LogInformation(
                    "AutomaticShortRecordingService: Recording finished {FilePath}",
                    filePath
                );
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "AutomaticShortRecordingService: Error during recording {FilePath}",
                    filePath
                );
            }
            finally
            {
                // The finally block runs on success, on an error and on the early return, so no
                // instance stays in the list after its run ends.
                lock (_activeRecordings) _activeRecordings.Remove(recording);
                recording.Cts.Dispose();
            }
        }

        /// <summary>
        /// Creates the folder only when it is absent and logs only in that case; CreateDirectory
        /// also builds any missing parent folders.
        /// </summary>
        private void EnsureDirectoryExists(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                _logger.LogInformation(
                    "AutomaticShortRecordingService: Created folder {Folder}",
                    folder
                );
            }
        }

        // Helper class to track recording instances
        private class RecordingInstance
        {
            /// <summary>
            /// All three are set later: FilePath and Cts in StartRecording, Process in
            /// RunRecordingAsync just before the process starts.
            /// </summary>
            public string FilePath { get; set; } = null!;
            public Process Process { get; set; } = null!;
            public CancellationTokenSource Cts { get; set; } = null!;
        }
    }
}
