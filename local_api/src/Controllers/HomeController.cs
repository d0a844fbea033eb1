/*
 * Handles the tablet's face events and the settings endpoints. CycleStart allows one cycle at a
 * time through a static one-slot semaphore. A request that arrives during a cycle gets 429 and
 * only contributes its temperature and a flag for a different face. A cycle identifies the user,
 * or uses a shared anonymous user in anonymous mode, starts recording, and runs the breath step
 * and the SignalR start message together. It then leaves persistence to SaveData in the
 * background. The fields _settings, _currentUser, _manyFaces and _tempList are static, so every
 * request shares them, and _settings is reloaded after each cycle and by some endpoints.
 */
using local_api.Data.Database;
using local_api.Models.Tablet;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace local_api.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public partial class HomeController : Controller
    {
        private readonly Microsoft.AspNetCore.SignalR.IHubContext<client_api.Hubs.SignalRHub, loopCycle.ILoopCycle> _signal;
        private readonly ILogger<HomeController> _logger;
        private readonly Service.AutomaticShortRecordingService _recordingService;
        private readonly Service.Abstract.ITelegramNotificationService _telegramService;
        private readonly Service.HttpService _httpService;
        private readonly Service.Abstract.ITcpNotificationService _tcpNotificationService;
        /// <summary>
        /// Replaced on every AclotesterAction call.
        /// </summary>
        private static CancellationTokenSource _cancelToken = new();
        /// <summary>
        /// Loaded once when the type is first used; CycleStart's finally, SaveSettings and
        /// GetExtraPropertyAndRolesList refresh it.
        /// </summary>
        private static Models.Database.Settings _settings = DbWork.ReadSettings();
        private readonly Configuration.AppSettingsOptions _appSettingsOptions;
        /// <summary>
        /// One slot, so at most one cycle runs at a time across all controller instances.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new(1, 1);
        /// <summary>
        /// User id of the running cycle; it is empty when the face was not identified, and busy
        /// requests compare their faces against it.
        /// </summary>
        private static string _currentUser = "";
        /// <summary>
        /// Reset at cycle start and set by rejected requests whose face id differs from
        /// _currentUser; SaveData writes it into the history event of the running cycle.
        /// </summary>
        private static bool _manyFaces;
        /// <summary>
        /// Collects a temperature from every request, rejected ones included; the next cycle
        /// averages and clears it, and access is locked on the list itself.
        /// </summary>
        private static List<double> _tempList = new();
        public HomeController(Microsoft.AspNetCore.SignalR.IHubContext<client_api.Hubs.SignalRHub, loopCycle.ILoopCycle> signal,
                              ILogger<HomeController> logger,
                              IOptions<Configuration.AppSettingsOptions> appSettingsOptions,
                              Service.Abstract.ITelegramNotificationService telegramService,
                              Service.HttpService httpService,
                              Service.Abstract.ITcpNotificationService tcpNotificationService,
                              Service.AutomaticShortRecordingService recordingService)
        {
            _signal = signal;
            _logger = logger;
            _appSettingsOptions = appSettingsOptions.Value;
            _telegramService = telegramService;
            _httpService = httpService;
            _tcpNotificationService = tcpNotificationService;
            _recordingService = recordingService;
        }

        [HttpPost]
        public async Task<IActionResult> CycleStart([FromBody] TabletEventModel request, [FromQuery] double alcohol = 0)
        {
            // Added before the busy check so that temperatures from rejected requests still count
            // toward the next cycle's average.
            lock (_tempList) _tempList.Add(request.faces[0].Temperature);

            // A zero timeout never blocks: it returns false at once while another cycle holds the
            // slot.
            bool acquired = Semaphore.Wait(0);
            if (!acquired)
            {
                var userNamesInRequest = request.faces.Select(i => i.Name).ToList();
                var userIdsInReqeust = request.faces.Select(i => i.UserId).ToList();
                _logger.LogInformation("Controller is busy. Faces in request: {amount}, Names: {userNames}, Ids: {Ids}, currentUser: {current}",
                                                        request.faces.Length, string.Join(", ", userNamesInRequest), string.Join(", ", userIdsInReqeust), _currentUser);
                // Example: the running cycle is for user "42" and this request carries "57", so
                // the flag becomes true and is saved with that cycle's event.
                _manyFaces = request.faces.Any(f => f.UserId != _currentUser);
                return StatusCode(429, "Controller is busy");
            }
            try
            {
                //Измерение времени выполнения запроса.
                var stopWatch = System.Diagnostics.Stopwatch.StartNew();
                _manyFaces = false;
                _logger.LogInformation("HomeController, CycleStart: Запрос на запуск цикла получен");

                // More than one face is caught below with only a warning; the slot is still
                // released and the response is 200.
                if (request.faces.Length > 1)
                    throw new Exception("Detected many faces in request");

                //Чтобы идентифицированный пользователь был анонимом, он обязательно должен быть определен. Если лицо в кадре было обнаружено, но не определено -> отмена.
                string imagePattern = "data:image/jpeg;base64,";
                Models.Tablet.FaceModel? face = request?.faces[0];
                // Drops the first 23 characters (the data URL prefix) so that plain base64 reaches
                // the database and SignalR calls.
                face.Image = face.Image[imagePattern.Length..];


                // _currentUser - результат идентификации по лицу, пустая строка если пользователь не определен.
                string? userId = face?.UserId ?? "";

                double averageTemp;
                lock (_tempList)
                {
                    // Example: 36.5, 36.7 and 36.9 collected since the last cycle average to 36.7;
                    // the list is then cleared for the next cycle.
                    averageTemp = CycleAverage(_tempList);
                    _tempList.Clear();
                }

                Task<string>? recordingTask;
                Models.Database.User user;
                // Anonymous mode skips identification and the repeat-pass timeout, recording every
                // pass under one shared user.
                if (_settings.AnonymousMode)
                {
                    user = await GetOrCreateAnonymousUser();
                    _currentUser = user.Id;

                    recordingTask = Task.Run(() => _recordingService.StartRecording("Аноним Аноним Аноним"));

                    // Задержка как в обычном режиме
                    await Task.Delay(700);
                }
                else
                {
                    // Must be set before CheckIfUserIsAnonym starts, because that method reads
                    // _currentUser rather than the face.
                    _currentUser = userId;

                    var checkAnonTask = CheckIfUserIsAnonym(face);
                    var checkTimeoutTask = CheckIfUserIsToEarly(_currentUser);
                    var getUserTask = DbWork.GetUserById(_currentUser);

                    // The three lookups run concurrently; an empty id also goes to GetUserById.
                    await Task.WhenAll(checkAnonTask, checkTimeoutTask, getUserTask);

                    bool isAnonym = checkAnonTask.Result;
                    bool isTooEarly = checkTimeoutTask.Result;
                    user = getUserTask.Result;

                    // The message starts with "isAnonym:", which the first filtered catch matches;
                    // a user missing from the database ends up there too.
                    if (isAnonym || isTooEarly || user == null)
                        throw new Exception($"isAnonym: {isAnonym}, isTooEarly: {isTooEarly}");

                    recordingTask = Task.Run(() => _recordingService.StartRecording(request.faces[0].Name));

                    // Небольшая задержка для инициализации видеозаписи
                    await Task.Delay(700);

                    // Проверка на принадлежность ФИО к служебной учётной записи
                    if (!user.Name.StartsWith("Градиент") && user.IdTerminal == "")
                    {
                        // For users whose name lacks the service-account prefix and who have no
                        // terminal id, the tablet's PersonId is stored and the user is saved
                        // together with its current photos.
                        user.IdTerminal = request.faces[0].PersonId;
                        var dto = new Models.Dto.UserWithImages()
                        {
                            User = user,
                            ImagesWithNumber = await UsersDbMethods.GetUserPhotosWithNumber(_currentUser)
                        };
                        await UsersDbMethods.UpdateUser(dto);
                    }
                }

                _logger.LogInformation("HomeController, CycleStart: Проверки пройдены. Name = {Name}, userId = {UserId}, anonMode = {Anon}",
                    face?.Name, _currentUser, _settings.AnonymousMode);

                // The recording path is needed later by SaveData for the video link and Telegram.
                var videoFilePath = await recordingTask;

                //Логика включения тестирования
                var shouldUnlock = UnlockTurniketWithoutTest(_settings, user);

                // The breath step and the SignalR start message run in parallel; the end message
                // waits for the reading.
                var alcoTask = Task.Run(() => WrapperAlcoInteraction(request, user.Name, shouldUnlock, alcohol));

                var faceEventTask = Task.Run(() => Data.SendLoops.SendStartAsync(_signal, _settings, face.Image, _currentUser, user.Name, averageTemp, _settings.AnonymousMode));

                await Task.WhenAll(alcoTask, faceEventTask);

                var resultValid = alcoTask.Result;

                Task.Run(() => Data.SendLoops.SendEndAsync(_signal, _settings, resultValid));

                // Same condition as the measuring branch in WrapperAlcoInteraction, so stopTest
                // (with a 200 ms timeout) and the status query follow only a real device test.
                if (request is not null && !request.isTest && !shouldUnlock)
                {
                    await AclotesterAction(JsonSerializer.Serialize(new JsonSuccess<string>("stopTest")), 200);
                    await Data.Alcotester.AlcoInteraction.GetAlcoStatus(resultValid, _signal, _settings.AlcotesterAddress, _logger);
                }

                //side effect
                Task.Run(() => SaveData(resultValid, user, averageTemp, _settings, videoFilePath));
                ResetTimerWithLogInfo(stopWatch, $"Время затраченное на подготовку:{stopWatch.ElapsedMilliseconds}");

            }
            catch (Exception ex) when (ex.Message.StartsWith("isAnonym:"))
            {
                _logger.LogWarning("Цикл не начат. Пользователь аноним или слишком рано");
            }
            catch (Exception ex) when (ex.Message == "Detected many faces in request")
            {
                _logger.LogWarning("Обнаружено несколько лиц в кадре. Цикл тестирования прерван");
            }
            catch (Exception ex)
            {
                // Any other failure still stops the device and reports status with value 0.
                _logger.LogError(ex, "HomeController, CycleStart: {error}", ex);

                //Отправить КОМАНДУ accessAllow и прописать его в СУБД
                await AclotesterAction(JsonSerializer.Serialize(new JsonSuccess<string>("stopTest")), 200);
                await Data.Alcotester.AlcoInteraction.GetAlcoStatus(0, _signal, _settings.AlcotesterAddress, _logger);

            }
            finally
            {
                // ВСЕГДА освобождаем семафор
                if (acquired)
                    Semaphore.Release();

                // Reloading here makes settings changed in the database apply from the next cycle.
                _settings = DbWork.ReadSettings();
            }

            // Every handled outcome, including aborted cycles, answers 200; only a busy controller
            // answers 429.
            return Ok();
        }


        [HttpPost]
        [Microsoft.AspNetCore.Authorization.Authorize(Roles = "Admin")]
        public async Task<IActionResult> SaveSettings(Models.Database.Settings newSettings)
        {
            // The static cache takes the object returned by the database, and a null input or a
            // failed save gives 400.
            if (newSettings != null && await DbWork.SaveSettings(newSettings) is { } dbSettings)
            {
                _settings = dbSettings;
                return Ok();
            }
            return BadRequest();
        }

        [HttpGet]
        [Microsoft.AspNetCore.Authorization.Authorize(Roles = "Admin,Operator")]  // <- только администраторы и операторы могут вызывать
        [ProducesResponseType(typeof(Models.Database.Settings), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetSettings()
        {
            // Reads from the database, not from the cached _settings.
            if (await DbWork.GetSettings() is { } dbSettings)
                return Ok(dbSettings);
            else return BadRequest();
        }


        [HttpGet]
        [Microsoft.AspNetCore.Authorization.Authorize(Roles = "Admin,Operator")] // <- только администраторы и операторы могут вызывать
        public async Task<IActionResult> GetAllowNewRole()
        {
            if (await DbWork.GetSettings() is { } dbSettings)
            {
                var allowNewRole = dbSettings.AllowNewRole;
                return Ok(new { allowNewRole });
            }
            else return BadRequest();
        }


        [HttpGet]
        public async Task<IActionResult> GetExtraPropertyAndRolesList()
        {
            // Pairs every list of available values with the values currently selected for opening
            // the turnstile.
            var properties = await DbWork.GetExtraPropertiesAndRolesList();

            // Refreshes the cache so that the selected values match the database.
            _settings = DbWork.ReadSettings();

            return Ok(new
            {
                p1 = new { extraProperty1 = properties.ExtraProperty1, selectedProperty1 = _settings.OpenTurniketForExtraProperty1 },
                p2 = new { extraProperty2 = properties.ExtraProperty2, selectedProperty2 = _settings.OpenTurniketForExtraProperty2 },
                p3 = new { extraProperty3 = properties.ExtraProperty3, selectedProperty3 = _settings.OpenTurniketForExtraProperty3 },
                p4 = new { roles = properties.Roles, selectedRoles = _settings.OpenTurniketForRoles }
            });
        }


        [Microsoft.AspNetCore.Authorization.Authorize(Roles = "Admin,Operator")]
        [HttpPost]
        public async Task<IActionResult> SaveTurniketProperties([FromBody] Models.Dto.TurniketPropertiesDto turniketPropertiesDto)
        {
            if (turniketPropertiesDto is null)
            {
                return BadRequest("Нет данных для сохранения.");
            }

            // Writes only to the database; _settings picks the change up after the next cycle or
            // listing.
            await DbWork.SaveTurniketProperties(turniketPropertiesDto);
            return Ok();
        }

        // Возвращает анонимного пользователя, создавая его при отсутствии в БД
        private async Task<Models.Database.User> GetOrCreateAnonymousUser()
        {
            // Reuses the stored anonymous user; otherwise it creates one with a generated unique
            // id and no images.
            var anonymUser = await UsersDbMethods.GetAnonymUser();
            if (anonymUser != null)
                return anonymUser;

            var user = new Models.Database.User()
            {
                Id = await UsersDbMethods.GenerateUniqueUserIdAsync(),
                Name = "Аноним Аноним Аноним",
                Sex = "male",
                IdTerminal = string.Empty,
                Role = "Аноним",
                Status = Models.Database.UserStatus.NotRemoved,
                ChangeTime = DateTime.UtcNow,
                LastPassTime = null,
                ExtraProperty1 = string.Empty,
                ExtraProperty2 = string.Empty,
                ExtraProperty3 = string.Empty,
                Synchronized = false
            };

            var dto = new Models.Dto.UserWithImages()
            {
                User = user,
                ImagesWithNumber = new List<Models.UserImageWithNumber>()
            };
            await UsersDbMethods.AddUser(dto, null);
            return user;
        }

        /// <summary>
        /// Arithmetic mean; an empty list gives 0 instead of dividing by zero.
        /// </summary>
        private double CycleAverage(List<double> values)
        {
            if (values.Count == 0)
                return 0;

            double sum = 0;
            foreach (var value in values)
                sum += value;

            return sum / values.Count;
        }
    }
}
