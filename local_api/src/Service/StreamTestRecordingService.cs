/*
 * Cuts participant clips out of a continuous recording kept as .ts segments, by running ffprobe
 * and ffmpeg as child processes. GetLastMkvDurationSeconds is called for a start mark and then for
 * an end mark; each call measures the newest segment's current length and queues that offset with
 * the segment path. RecordSplit cuts the oldest start/end pair into a participant folder under
 * records/tests and removes the pair only on success, so a failed cut leaves it at the head. The
 * marks and RecordSplit share one semaphore; ExportClipAsync uses neither the queues nor the lock
 * and picks segments by last write time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace local_api.Service
{
    public class StreamTestRecordingService
    {
        /// <summary>
        /// Segment paths of the pair being cut, copied from the queue heads at the start of each
        /// RecordSplit call while the lock is held.
        /// </summary>
        private string _startFile = "";
        private string _endFile = "";


        /// <summary>
        /// Offsets in seconds into the segment recorded alongside them; start offsets are already
        /// moved 5 seconds earlier, and both queues advance together with the path queues.
        /// </summary>
        private Queue<double> _startTime = new Queue<double>();
        private Queue<double> _endTime = new Queue<double>();
        /// <summary>
        /// The segment each queued mark was taken in, in the same order as the marks.
        /// </summary>
        private Queue<string> _startFiles = new Queue<string>();
        private Queue<string> _endFiles = new Queue<string>();
        
        /// <summary>
        /// Serialises RecordSplit calls and the marks, so that two cuts never read the same queue
        /// heads or overwrite the shared temp and concat files, and a mark never changes the queues
        /// during a cut.
        /// </summary>
        private readonly SemaphoreSlim _videoRecordingLock = new SemaphoreSlim(1, 1);
        
        /// <summary>
        /// On non-Windows systems, an unset HOME concatenates as an empty string, giving
        /// "/records".
        /// </summary>
        private string _GetDailyRecordingDir()
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                return @"C:\records";
            return Environment.GetEnvironmentVariable("HOME") + "/records";
        }

        private string _GetOrCreateShortRecordingsDir(string name)
        {
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Builds the folder from the first word plus the initials of the next two, e.g. "Aaa
            // Bbb Ccc Ddd" gives "Aaa_B_C", "Aaa Bbb" gives "Aaa_B"; words after the third are
            // ignored, and a blank name gives "EmptyName".
            string group = parts.Length switch
            {
                >= 3 => $"{parts[0]}_{parts[1][0]}_{parts[2][0]}",
                2 => $"{parts[0]}_{parts[1][0]}",
                1 => parts[0],
                _ => "EmptyName"
            };

            // Формируем путь
            string testsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
                "records", 
                "tests"
            );
            string recordingsDir = Path.Combine(testsDir, group);

            // A group such as ".." resolves to records itself rather than a folder under tests, so
            // it is rejected here before any directory is created.
            if (!_IsInsideDir(testsDir, recordingsDir))
            {
                throw new InvalidOperationException("Participant name does not form a valid folder name.");
            }

            // Создаем папку если нет
            Directory.CreateDirectory(recordingsDir);

            return recordingsDir;
        }
        
        /// <summary>
        /// The trailing separator on the base stops a sibling such as tests2 from matching tests;
        /// the base folder itself also does not count as inside, and the comparison is
        /// case-sensitive.
        /// </summary>
        private static bool _IsInsideDir(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
        }

        private string _SecondsToHumanTime(double seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);

            // Hours are total hours, so 3725.4 seconds gives "01:02:05" and 90000 seconds gives
            // "25:00:00" instead of wrapping to days.
            return $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
        }
        
        // Функция для запуска ffprobe и получения длительности последнего видеочанка .ts
        public async Task GetLastMkvDurationSeconds(bool isStartRecording = true)
        {
            // Both marks are taken in the newest segment.
            string filePath = Directory.GetFiles(_GetDailyRecordingDir(), "*.ts").OrderBy(f => f).Last();
            
            // запускаем ffprobe, фильтруем последний .ts
            using var p = new Process();
            p.StartInfo.FileName = "ffprobe";
            // Asks ffprobe to print only the container duration as a bare number, which is the
            // length recorded so far in that segment.
            p.StartInfo.Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{filePath}\"";
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();
            
            string output             = await p.StandardOutput.ReadToEndAsync();
            // Standard error is read to the end and discarded before waiting for exit, so the
            // redirected pipe is emptied.
            await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            
            // Преобразовываем результат в вещественное число
            if (!double.TryParse(output.Trim(),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out double seconds))
            {
                // Empty or non-numeric output counts as 0 seconds.
                seconds = 0.0;
            }
          
            // The ffprobe run happens outside the lock; only the queue update is serialised
            // against RecordSplit.
            await _videoRecordingLock.WaitAsync();
            try
            {
                if (isStartRecording)
                {
                    // Берем 5 секунд раньше начала для корректного обрезания в начале
                    seconds -= 5.0;
                    // The offset and its path are queued in the same step, keeping both queues
                    // aligned by index.
                    _startTime.Enqueue(seconds);
                    _startFiles.Enqueue(filePath);
                    Log.Logger.Information("Время начала тестирования с поправкой на 5 секунд: {t}", _SecondsToHumanTime(seconds));
                }
                else
                {
                    _endTime.Enqueue(seconds);
                    _endFiles.Enqueue(filePath);
                    Log.Logger.Information("Время конца тестирования: {t}", _SecondsToHumanTime(seconds));
                }
            }
            finally
            {
                _videoRecordingLock.Release();
            }
        }

        // Удаляем из очереди время последнего обрезания, оставляем только текущее (после записи обрезанного видео)
        void Reset()
        {
            // Drops the head of all four queues, i.e. the pair just cut; it is reached only after
            // every ffmpeg step succeeded.
            _startTime.Dequeue();
            _endTime.Dequeue();
            _startFiles.Dequeue();
            _endFiles.Dequeue();
        }

        /// <summary>
        /// Запись видео в тестовую папку records/tests участника name. Записывает в себя диапазон между временем начала и временем конца,
        /// которые мы смогли подсчитать в GetLastMkvDurationSeconds.
        /// Обрезает видео как спереди, так и сзади, для корректной записи видео в тестовую папку.
        /// </summary>
        /// <param name="name">Имя участника</param>
        /// <param name="time">Время либо начала для парсера, либо просто то, которое указал партичипант в приложении</param>
        /// <returns></returns>
        public async Task<string> RecordSplit(string name, DateTime time)
        {
            string outputFile = "";
            await _videoRecordingLock.WaitAsync();
            try
            {
                // Both segment paths must have been queued by GetLastMkvDurationSeconds with a
                // start and an end mark first; the oldest pair is cut.
                _startFile = _startFiles.TryPeek(out var startFile) ? startFile : "";
                _endFile = _endFiles.TryPeek(out var endFile) ? endFile : "";
                if (string.IsNullOrEmpty(_startFile) || string.IsNullOrEmpty(_endFile))
                {
                    throw new InvalidOperationException("Start or end file not set.");
                }

                string inputFile;
                // The combined name is used only in the log line below.
                if (_startFile == _endFile)
                    inputFile = _startFile;
                else
                    inputFile = _startFile + "_" + _endFile;
                
                Log.Logger.Information("Собираем видео для параметров: {name}, начало {start} - конец {end}, файл из которого собираем {file}", name, _startTime.Peek(), _endTime.Peek(), inputFile);
                
                // Формируем директорию
                string outputDir = _GetOrCreateShortRecordingsDir(name);
                // Gives output names of the form name_dd-MM-yyyy_HH-mm-ss.mkv, with the
                // participant name taken as given.
                var timestamp = time.ToString("dd-MM-yyyy_HH-mm-ss");
                var outputFileName = $"{name}_{timestamp}.mkv";
                string outputPath = Path.Combine(outputDir, outputFileName);
                // The raw name is part of the file name, so separators in it could place the file
                // outside the participant folder; that case throws.
                if (!_IsInsideDir(outputDir, outputPath))
                {
                    throw new InvalidOperationException("Participant name does not form a valid file name.");
                }
                outputFile = outputPath;

                // Both marks lie in one segment, so a single ffmpeg run reads from the start
                // offset to the end offset of that file and re-encodes to H.264 video and AAC
                // audio.
                if (_startFile == _endFile)
                {
                    using var p = new Process();
                    p.StartInfo.FileName = "ffmpeg";
                    p.StartInfo.ArgumentList.Add("-y");
                    p.StartInfo.ArgumentList.Add("-ss");
                    p.StartInfo.ArgumentList.Add(_startTime.Peek().ToString(CultureInfo.InvariantCulture));
                    p.StartInfo.ArgumentList.Add("-to");
                    p.StartInfo.ArgumentList.Add(_endTime.Peek().ToString(CultureInfo.InvariantCulture));
                    p.StartInfo.ArgumentList.Add("-i");
                    p.StartInfo.ArgumentList.Add(_startFile);
                    p.StartInfo.ArgumentList.Add("-c:v");
                    p.StartInfo.ArgumentList.Add("libx264");
                    p.StartInfo.ArgumentList.Add("-c:a");
                    p.StartInfo.ArgumentList.Add("aac");
                    p.StartInfo.ArgumentList.Add(outputFile);
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.UseShellExecute = false;

                    p.Start();
                    
                    await p.StandardError.ReadToEndAsync();
                    
                    await p.WaitForExitAsync();
                    // A non-zero exit throws, which skips Reset, so the same pair is tried again
                    // on the next call.
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException($"ffmpeg exited with {p.ExitCode}");
                }
                else
                {
                    // The first part keeps the start segment from the start offset to its end,
                    // copying streams without re-encoding; the file sits in the daily folder and
                    // -y overwrites a leftover from an earlier run.
                    string tempFile1 = Path.Combine(_GetDailyRecordingDir(), "split_part1_" + Path.GetFileName(_startFile));
                    using var p = new Process();
                    p.StartInfo.FileName = "ffmpeg";
                    p.StartInfo.Arguments = $"-y -i \"{_startFile}\" -ss {_startTime.Peek().ToString(CultureInfo.InvariantCulture)} -c copy \"{tempFile1}\"";
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.UseShellExecute = false;

                    p.Start();
                    
                    await p.StandardError.ReadToEndAsync();
                    
                    await p.WaitForExitAsync();
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException($"ffmpeg exited with {p.ExitCode}");
                    
                    string tempFile2 = Path.Combine(_GetDailyRecordingDir(), "split_part2_" + Path.GetFileName(_endFile));
                    using var p2 = new Process();
                    p2.StartInfo.FileName = "ffmpeg";
                    // The second part keeps the end segment from its beginning up to the end mark.
                    p2.StartInfo.Arguments = $"-y -i \"{_endFile}\" -to {_endTime.Peek().ToString(CultureInfo.InvariantCulture)} -c copy \"{tempFile2}\"";
                    p2.StartInfo.RedirectStandardOutput = true;
                    p2.StartInfo.RedirectStandardError = true;
                    p2.StartInfo.UseShellExecute = false;

                    p2.Start();
                    
                    await p2.StandardError.ReadToEndAsync();
                    
                    await p2.WaitForExitAsync();
                    if (p2.ExitCode != 0)
                        throw new InvalidOperationException($"ffmpeg exited with {p2.ExitCode}");
                    
                    string concatFileList =  Path.Combine(_GetDailyRecordingDir(), "concat_list.txt");
                    // Segments recorded between the two are joined whole between the parts.
                    var middleFiles = Directory.GetFiles(_GetDailyRecordingDir(), "*.ts").OrderBy(f => f)
                        .SkipWhile(f => f != _startFile).Skip(1).TakeWhile(f => f != _endFile);
                    // Each path is wrapped in single quotes in the concat list, in the order part
                    // one, middle segments, part two.
                    await File.WriteAllTextAsync(concatFileList, $"file '{tempFile1}'\n" + string.Concat(middleFiles.Select(f => $"file '{f}'\n")) + $"file '{tempFile2}'\n");

                    using var pConcat = new Process();
                    pConcat.StartInfo.FileName = "ffmpeg";
                    pConcat.StartInfo.ArgumentList.Add("-y");
                    pConcat.StartInfo.ArgumentList.Add("-f");
                    pConcat.StartInfo.ArgumentList.Add("concat");
                    // -safe 0 lets the list contain absolute paths, which is what the entries
                    // above are.
                    pConcat.StartInfo.ArgumentList.Add("-safe");
                    pConcat.StartInfo.ArgumentList.Add("0");
                    pConcat.StartInfo.ArgumentList.Add("-i");
                    pConcat.StartInfo.ArgumentList.Add(concatFileList);
                    pConcat.StartInfo.ArgumentList.Add("-c");
                    pConcat.StartInfo.ArgumentList.Add("copy");
                    pConcat.StartInfo.ArgumentList.Add(outputFile);
                    pConcat.StartInfo.RedirectStandardOutput = true;
                    pConcat.StartInfo.RedirectStandardError = true;
                    pConcat.StartInfo.UseShellExecute = false;

                    pConcat.Start();
                    
                    await pConcat.StandardError.ReadToEndAsync();
                    
                    await pConcat.WaitForExitAsync();
                    if (pConcat.ExitCode != 0)
                        throw new InvalidOperationException($"ffmpeg exited with {pConcat.ExitCode}");
                    
                    // The temporary files are deleted only after a successful concat; an earlier
                    // failure leaves them for the next run to overwrite.
                    File.Delete(tempFile1);
                    File.Delete(tempFile2);
                    File.Delete(concatFileList);
                }
                
                // Marks queued during this call cannot exist, because the marks wait on the same
                // lock; the next pair becomes the head.
                Reset();
            }
            catch (Exception ex)
            {
                // Errors are logged and handed on to the caller, so no path to a file that was
                // never written is returned.
                Log.Logger.Error("Ошибка при записи отрезка видео e:{e}", ex);
                throw;
            }
            finally
            {
                _videoRecordingLock.Release();
            }
            return outputFile;
        }

        /// <summary>
        /// Cuts the span from preMin minutes before the event to postMin minutes after it out of the
        /// continuous recording into the participant folder of clipName and returns its path.
        /// </summary>
        public async Task<string> ExportClipAsync(DateTimeOffset eventUtc, string clipName, int preMin, int postMin)
        {
            // For example an event at 12:00 with preMin 2 and postMin 3 gives a window from 11:58
            // to 12:03, 300 seconds long.
            var from = eventUtc.AddMinutes(-preMin).UtcDateTime;
            var to = eventUtc.AddMinutes(postMin).UtcDateTime;

            // Segments are written one after another, so a segment covers the time from the last
            // write of the one before it to its own last write.
            var segments = Directory.GetFiles(_GetDailyRecordingDir(), "*.ts").OrderBy(f => f).ToList();
            // The first segment whose last write is at or after the window start is the one that
            // was being written at that moment.
            int first = segments.FindIndex(f => File.GetLastWriteTimeUtc(f) >= from);
            // No segment was written at or after the window start, so the whole window is newer
            // than the recording.
            if (first < 0)
                throw new FileNotFoundException("No recording covers the clip", clipName);
            // Searches from the first segment onward; when nothing was written at or after the
            // window end, all segments up to the newest are used.
            int last = segments.FindIndex(first, f => File.GetLastWriteTimeUtc(f) >= to);
            // For example with five segments and first 2: last 3 gives segments 2 and 3, while
            // last -1 gives 2, 3 and 4.
            var parts = segments.GetRange(first, (last < 0 ? segments.Count - 1 : last) - first + 1);
            // The first segment in the folder has no predecessor, so its start is taken as the
            // window start, giving an offset of 0.
            var segmentStart = first > 0 ? File.GetLastWriteTimeUtc(segments[first - 1]) : from;
            // If the previous segment was last written at 11:57:30 and the window starts at 11:58,
            // the cut begins 30 seconds into the joined parts; negative values clamp to 0.
            var offset = Math.Max(0, (from - segmentStart).TotalSeconds);

            string outputPath = Path.Combine(_GetOrCreateShortRecordingsDir(clipName), $"{clipName}_{eventUtc:dd-MM-yyyy_HH-mm-ss}.mkv");
            // A fresh name per call keeps parallel exports from sharing one list file, since this
            // method does not take the lock.
            string listFile = Path.Combine(_GetDailyRecordingDir(), $"clip_{Guid.NewGuid():N}.txt");
            await File.WriteAllLinesAsync(listFile, parts.Select(f => $"file '{f}'"));
            try
            {
                using var p = new Process();
                p.StartInfo.FileName = "ffmpeg";
                // -ss and -t come after the input, so they apply to the joined stream: skip the
                // offset, then keep the window length, copying streams.
                foreach (var arg in new[] { "-y", "-f", "concat", "-safe", "0", "-i", listFile,
                             "-ss", offset.ToString(CultureInfo.InvariantCulture),
                             "-t", (to - from).TotalSeconds.ToString(CultureInfo.InvariantCulture),
                             "-c", "copy", outputPath })
                    p.StartInfo.ArgumentList.Add(arg);
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                // Standard error is kept so that a failure message includes ffmpeg's own output.
                string error = await p.StandardError.ReadToEndAsync();
                await p.WaitForExitAsync();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException($"ffmpeg exited with {p.ExitCode}: {error}");
            }
            finally
            {
                // The list file is removed whether or not ffmpeg succeeded; a partial output file
                // is left in place.
                File.Delete(listFile);
            }
            return outputPath;
        }
    }
}
