/*
 * Runs the individual steps of one test cycle for CycleStart: it asks the breathalyzer over HTTP
 * for a reading, decides whether a user may pass without a test, and drives the turnstile over a
 * serial port. WrapperAlcoInteraction produces the reading. SaveData then opens the turnstile if
 * the rounded reading is at or below the threshold, writes a history event and pushes it over TCP.
 * It also schedules a video link and a Telegram message for 30 seconds later. These methods read
 * the static controller state _settings, _currentUser, _manyFaces and _cancelToken, which
 * CycleStart sets before calling them.
 */
using local_api.Data.Alcotester;
using local_api.Data.Database;
using local_api.Models.Database;
using local_api.Models.Tablet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.Json;

namespace local_api.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Posts {"startTest":"On"} to the breathalyzer and waits at most _settings.TimeOut
        /// milliseconds, returning the raw response body or the "Error" marker.
        /// </summary>
        private async Task<string> AlcoRequest()
        {
            //Отправка команды
            string jsonDataOn = JsonSerializer.Serialize(new Dictionary<string, string>() { { "startTest", "On" } });
            string jsonDataOff = JsonSerializer.Serialize(new JsonSuccess<string>("stopTest"));
            _logger.LogInformation("HomeController, AlcoRequest: Запуск продувки на алкотестере.{info}", string.Empty);
            var response = await AclotesterAction(jsonDataOn, _settings.TimeOut);

            _logger.LogInformation("HomeController, AlcoRequest: Продувка на алкотестере завершена.{info}", string.Empty);
            return response;

        }

        // Функция, которая позволяет установить связь с алкотестером и изменить его состояние
        private async Task<string> AclotesterAction(string jsonData, int timeOut)
        {
            var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
            // The int constructor counts milliseconds, and the source is stored in a static field,
            // so each call replaces the source of the previous call.
            _cancelToken = new CancellationTokenSource(timeOut);
            // Any status other than 200 is answered as a failure, like an exception.
            string responseResult = "Error";

            // A timeout cancels the POST with an exception, which ends in the catch below, so a
            // slow device and an unreachable one both yield "Error".
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    HttpResponseMessage result = await httpClient.PostAsync(_settings.AlcotesterAddress, content, _cancelToken.Token);
                    if (result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        responseResult = await result.Content.ReadAsStringAsync();
                    }
                    _logger.LogInformation("HomeController, AclotesterAction: Результат продувки алкотестера: {info}", responseResult);
                }
            }
            catch
            {
                responseResult = "Error";
            }
            return responseResult;
        }

        /// <summary>
        /// Sends a 4-byte command to the first serial port that opens and accepts the write, then
        /// stops; a failing port is logged and the next one is tried, and if none succeed nothing
        /// is thrown.
        /// </summary>
        private void TurniketAction(string action, ILogger logger)
        {
            logger.LogInformation("HomeController, TurniketAction: Send signal {action}", action);

            // Only paths beginning with /dev/ttyUSB or /dev/ttyS are kept, so /dev/ttyACM0 is
            // skipped; the order is whatever Directory.GetFiles returns.
            var ports = Directory.GetFiles("/dev").Where(file => file.StartsWith("/dev/tty") && (file.StartsWith("/dev/ttyUSB") || file.StartsWith("/dev/ttyS"))).ToArray();
            byte[] hexCommand;
            // Any action other than exactly "open" sends the close frame; the two frames differ in
            // their third and fourth bytes.
            if (action == "open")
            {
                hexCommand = new byte[] { 0xA0, 0x01, 0x01, 0xA2 };

            }
            else
            {
                hexCommand = new byte[] { 0xA0, 0x01, 0x00, 0xA1 };
            }

            foreach (var port in ports)
            {
                try
                {
                    // 9600 baud, no parity, 8 data bits, one stop bit.
                    using (var serialPort = new SerialPort(port, 9600, Parity.None, 8, StopBits.One))
                    {
                        serialPort.Open();
                        serialPort.Write(hexCommand, 0, hexCommand.Length);
                        logger.LogInformation("HomeController, TurniketAction: Send signal {hexCommand} to {port}", hexCommand, port);
                        serialPort.Close();
                        // Leaving the loop from inside the using block still disposes the port.
                        break;
                    }
                }
                catch (Exception)
                {
                    logger.LogInformation("HomeController, TurniketAction: Failed to send signal {hexCommand} to {port}", hexCommand, port);
                }
            }
        }

        /// <summary>
        /// One match among the four settings lists is enough to skip the breath test; a user value
        /// matches only when that exact string is in the list.
        /// </summary>
        private bool UnlockTurniketWithoutTest(Settings settings, User user)
        {
            return
                settings.OpenTurniketForExtraProperty1.Contains(user.ExtraProperty1)
                    || settings.OpenTurniketForExtraProperty2.Contains(user.ExtraProperty2)
                    || settings.OpenTurniketForExtraProperty3.Contains(user.ExtraProperty3)
                    || settings.OpenTurniketForRoles.Contains(user.Role);
        }

        /// <summary>
        /// Restarting after the log means the next ElapsedMilliseconds measures only the following
        /// stage.
        /// </summary>
        private void ResetTimerWithLogInfo(System.Diagnostics.Stopwatch stopwatch, string logInfo)
        {
            _logger.LogInformation(logInfo);
            stopwatch.Restart();
        }

        /// <summary>
        /// Reads the static _currentUser, not face.UserId, so CycleStart must set it first. When it
        /// is empty, the face image is stored as unidentified and clients get a start and an end
        /// message with 0.00. The method then returns true so the cycle is aborted.
        /// </summary>
        private async Task<bool> CheckIfUserIsAnonym(Models.Tablet.FaceModel face)
        {
            if (string.IsNullOrEmpty(_currentUser))
            {

                await DbWork.SaveUnidUserAsync(face.Image);
                await Data.SendLoops.SendStartAsync(_signal, _settings, face.Image, _currentUser, face.Name, face.Temperature, false);
                await Data.SendLoops.SendEndAsync(_signal, _settings, 0.00);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Example: UserTimeout 60000 and a last pass 20 s ago gives 20000 &lt; 60000, which is
        /// true (too early); with no stored pass time the difference is null and the result is
        /// false.
        /// </summary>
        private async Task<bool> CheckIfUserIsToEarly(string userId)
        {
            var currentTime = DateTime.UtcNow;
            var userLastTime = await DbWork.GetUserPassTime(userId);
            var timeDifferenceInMilliseconds = (currentTime - userLastTime)?.TotalMilliseconds;
            return timeDifferenceInMilliseconds is not null && timeDifferenceInMilliseconds < _settings.UserTimeout;
        }

        /// <summary>
        /// Picks one of three sources for the reading. A real breathalyzer test runs for non-test
        /// requests without unlock. A user allowed through gets 0.00. A test request takes the
        /// alcohol query value. A null result (device error, or a null request without unlock) lets
        /// SaveData skip saving unless SyncNoneCompleted is set.
        /// </summary>
        private async Task<double?> WrapperAlcoInteraction(TabletEventModel request, string name, bool shouldUnlock, double alcohol)
        {
            double? resultValid = null;

            if (request is not null && !request.isTest && !shouldUnlock)
            {
                _logger.LogInformation("HomeController, CycleStart: Запрос к алкотестеру.");
                string resultAlco = await AlcoRequest();

                // The "Error" marker skips analysis and leaves the result null.
                if (resultAlco != "Error")
                    resultValid = AlcoInteraction.AnalyzeResult(resultAlco);

                _logger.LogInformation("HomeController, CycleStart: Результат алкотестера: {info}", resultValid);
            }
            else if (shouldUnlock)
            {
                _logger.LogInformation("HomeController, CycleStart: Открытие турникета для пользователя {Name} без тестирования", name);
                resultValid = 0.00;
            }
            else if (request is not null && request.isTest)
            {
                resultValid = alcohol;
                // The test branch waits one second before returning its value.
                await Task.Delay(1000);
            }

            return resultValid;
        }

        /// <summary>
        /// Runs in the background from CycleStart; it continues only when there is a reading or
        /// SyncNoneCompleted is set.
        /// </summary>
        private async Task SaveData(double? resultValid, User user, double temperature, Models.Database.Settings settings, string videoFilePath)
        {
            //Запись в БД + отправка в ТГ
            if (resultValid != null || _settings.SyncNoneCompleted)
            {
                if (resultValid.HasValue && _settings.EnableTurniket)
                {
                    var rounded = Math.Round(resultValid.Value, 2);
                    // Example: AlcoMaxValueToOpenTurniket 20 gives 0.2, so a reading of 0.15 opens
                    // the turnstile and 0.25 does not; this uses the static _settings, not the
                    // settings parameter.
                    var thresholdPercent = Math.Round(_settings.AlcoMaxValueToOpenTurniket / 100.0, 2);


                    if (rounded <= thresholdPercent)
                    {
                        // Opening is not awaited; the close command follows about 3.5 s after the
                        // open call returns.
                        Task.Run(() =>
                        {
                            TurniketAction("open", _logger);
                            Task.Delay(3500).ContinueWith(_ => TurniketAction("close", _logger));
                        });
                    }
                }
                _logger.LogInformation("HomeController, CycleStart: Сохранение события в БД: ФИО - {info}, Алкоголь - {Alco}, Подмена лица - {Faces}",
                                                                                                            user.Name, resultValid, _manyFaces);


                var now = DateTime.UtcNow;
                var receivedHistory = await DbWork.SaveHistoryEvent(_settings, resultValid?.ToString(), user.Id, temperature.ToString(CultureInfo.InvariantCulture), _manyFaces, now);

                // A null history result stops everything after this point: no TCP message, pass
                // time, video link or Telegram message.
                if (receivedHistory != null)
                {
                    var role = await DbWork.GetUserRole(user.Id);
                    // A missing role is reported as a single space.
                    var reportRole = role ?? " ";

                    // The TCP event carries local DateTime.Now, while the stored event was written
                    // with UtcNow.
                    var historyEventTcp = new Models.Database.HistoryEventTcp()
                    {
                        Name = user.Name,
                        UserId = user.Id,
                        Alcohol = receivedHistory.Alcohol,
                        Temperature = Convert.ToDouble(receivedHistory.Temperature, CultureInfo.InvariantCulture),
                        Role = reportRole,
                        DateTime = DateTime.Now,
                        ComplexName = _settings.HostName ?? "Undefined hostName"
                    };



                    await _tcpNotificationService.SendHistoryEventTcp(historyEventTcp);

                    // Stores the pass time that CheckIfUserIsToEarly compares against on the
                    // user's next cycle.
                    Task.Run(() => UsersDbMethods.SaveUserPassTime(user.Id));

                    // The recording file may not exist yet, so it is linked to the history event
                    // Id after 30 s and only if the file is present by then.
                    _ = Task.Delay(30000).ContinueWith(async _ =>
                    {
                        if (!System.IO.File.Exists(videoFilePath))
                            return;


                        var historyVideo = new Models.Database.HistoryVideo
                        {
                            HistoryEventId = receivedHistory.Id,   // Используем Id из БД
                            FilePath = videoFilePath,              // Полный путь к видео
                            VideoDateTime = DateTime.Now.ToUniversalTime()
                        };

                        _logger.LogInformation("HomeController, CycleStart: Сохранение видео в БД: Id - {history.Id}, Расположение - {videoFilePath}", receivedHistory.Id, videoFilePath);

                        await DbWork.SaveHistoryVideo(historyVideo);
                    });

                    // Telegram is used only for real readings, so events saved through
                    // SyncNoneCompleted with no reading are not sent.
                    if (resultValid is not null && _settings.EnableTelegram)
                    {
                        _ = Task.Delay(30000).ContinueWith(async _ =>
                        {
                            _logger.LogInformation("HomeController, CycleStart: Отправка события+видео одним запросом");

                            if (!System.IO.File.Exists(videoFilePath))
                            {
                                _logger.LogWarning("Видео не появилось вовремя: {path}", videoFilePath);
                                return;
                            }

                            // The name is split on single spaces: "A B C" gives last name A, first
                            // name B and patronymic C, and missing parts become empty strings.
                            var name = user.Name.Split(" ");

                            // IsDrunkNotification is true for any reading above 0.00, independent
                            // of the turnstile threshold used above.
                            var combinedNotification = new Models.Dto.AlcoEventDto
                            {
                                InnerId = receivedHistory.Id,
                                LastName = name[0],
                                FirstName = name.ElementAtOrDefault(1) ?? "",
                                Patronymic = name.ElementAtOrDefault(2) ?? "",
                                Role = reportRole,
                                IdCard = user.Id,
                                AlcoholValue = (decimal)resultValid,
                                IsDrunkNotification = resultValid > 0.00,
                                Hostname = _settings.HostName ?? "Неизвестный объект",
                                Timestamp = receivedHistory.DateTime,
                                ManyFaces = receivedHistory.ManyFaces
                            };

                            await _telegramService.SendNotificationWithVideo(combinedNotification, videoFilePath);
                        });
                    }
                }
            }
        }
    }
}
