/*
 * Runs a hosted background loop that keeps the local database and a remote sync server in step
 * over HTTP. StartAsync launches StartSyncLoop, which on each pass reloads Settings through
 * DbWork, probes SyncServerAddress, runs Sync when the probe gets a 200 answer, and then waits
 * SyncInterval milliseconds. Sync can also be started through ForcedSync, and _syncLock lets only
 * one run at a time. Each run first exchanges complex info, and a failure there skips the rest of
 * the run. It then sends and pulls users, limited by a second semaphore that a one-hour reset task
 * gives back, and then uploads pending events and videos. The loop and Sync both reassign the
 * shared _settings field, and the step methods read it.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using local_api.Data.Database;
using local_api.Models;
using local_api.Models.Database;
using local_api.Models.Dto;
using local_api.Models.Event;
using local_api.Models.Tablet;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace local_api.Service
{
    /// <summary>
    /// Сервис, выполняющий периодическую синхронизацию данных между локальной БД
    /// и синхронизационным сервером.
    /// </summary>
    public class SyncServiceReborn : IHostedService, IDisposable
    {
        /// <summary>
        /// Every request in the class goes through this client, and it is also passed to the static
        /// CheckConnection.
        /// </summary>
        private readonly HttpService _httpService;
        private readonly ILogger<SyncServiceReborn> _logger;

        /// <summary>
        /// Both StartSyncLoop and Sync assign this field. Sync passes it on to the step methods,
        /// and SyncOnlyUsersAsync and SendUsersBetterAsync also read the field directly.
        /// </summary>
        private Settings _settings; // Настройки загружаются на каждом цикле
        /// <summary>
        /// Has a single count and is taken with a zero timeout, so a second caller gives up at once
        /// instead of queueing behind a running sync.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new(1, 1);

        /// <summary>
        /// Используется для проверки, была ли сбита синхронизация пользователей
        /// </summary>
        private readonly SemaphoreSlim _resetAllowUserSyncLock = new(1, 1);
        /// <summary>
        /// Each Sync sets this from SyncGetTime, or from the current UTC time when none is stored.
        /// GetUsersBetterAsync then moves it forward to each pulled user's ChangeTime and saves it.
        /// </summary>
        private DateTime _getUserTime;
        /// <summary>
        /// Each Sync sets this from SyncSendTime, or from the current UTC time when none is stored.
        /// </summary>
        private DateTime _sendUserTime;

        /// <summary>
        /// StartAsync creates it; StopAsync and Dispose cancel it. Its token ends the loop and any
        /// Task.Delay the loop is in.
        /// </summary>
        private CancellationTokenSource? _cts; // Можно присватить на старте сервиса
        /// <summary>
        /// Holds the loop's task. StopAsync only cancels the token and does not wait for this task
        /// to finish.
        /// </summary>
        private Task? _backgroundTask;

        /// <summary>
        /// Задача сброса семафора
        /// </summary>
        private Task _resetTask;

        private bool _isServerReachable = false;

        /// <summary>
        /// Разрешение на синхронизацию пользователей, понадобится если был активирован семафор
        /// </summary>
        private bool _syncUsersAllowed = true;

        #region [Запуск сервиса]
        /// <summary>
        /// Only stores the dependencies. No work starts until StartAsync.
        /// </summary>
        public SyncServiceReborn(HttpService httpService, ILogger<SyncServiceReborn> logger)
        {
            _httpService = httpService;
            _logger = logger;
        }

        /// <summary>
        /// Запускает сервис и долгоживущую задачу синхронизации
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("SyncServiceReborn starting...");

            // Creates a fresh token source on each start. Its token is the only cancellation
            // signal the loop sees.
            _cts = new CancellationTokenSource();
            // The loop runs until its first incomplete await. Its task is stored instead of
            // awaited, so host startup carries on while synchronization continues in the
            // background.
            _backgroundTask = StartSyncLoop(_cts.Token);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Мягко останавливает сервис
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("SyncServiceReborn stopping...");
            // Cancelling ends the loop's current delay and stops further cycles. A Sync already in
            // progress takes no token, so it runs to its end.
            _cts?.Cancel();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Calls Sync directly, so it skips the connection probe. If a sync is already running, it
        /// returns right after Sync logs that fact.
        /// </summary>
        public async Task ForcedSync() => await Sync();

        /// <summary>
        /// Cancels and disposes the token source. The null-conditional calls and the reset to null
        /// make a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            // The host disposes this one instance both as the singleton and as the hosted service.
            _cts = null;
        }
        #endregion [Запуск сервиса]

        #region [Синхронизация]

        /// <summary>
        /// Запускает синхронизацию с указанным в настройках интервалом.
        /// </summary>
        private async Task StartSyncLoop(CancellationToken token)
        {
            // The loop ends here once the token is cancelled, or through the TaskCanceledException
            // handler when a delay is interrupted.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Загружаем актуальные настройки из БД (например, SyncInterval и EnableSync)
                    _settings = await DbWork.GetSettings();
                    // If this throws, the catch below logs it and waits before the loop retries.
                    ArgumentNullException.ThrowIfNull(_settings, nameof(_settings));

                    // Sends a GET to the server's base address. Any answer other than 200 skips
                    // Sync for this cycle, but the wait below still happens.
                    var isConnected = await CheckConnection(_settings.SyncServerAddress, _httpService);
                    if (isConnected)
                    {
                        // Sync reloads the settings itself and checks EnableSync, so this call can
                        // still do nothing.
                        await Sync();
                    }

                    // SyncInterval is in milliseconds, with a fallback of 60000 (one minute) when
                    // the expression yields null. For example, a stored value of 30000 gives a
                    // 30-second wait and the message "Next sync in 30 seconds".
                    var intervalMs = _settings?.SyncInterval ?? 60000;
                    var delay = TimeSpan.FromMilliseconds(intervalMs);

                    // EnableSync only controls the log line here. The wait happens either way, so
                    // a disabled sync is still checked again every interval.
                    if (_settings.EnableSync)
                    {
                        _logger.LogInformation($"Next sync in {delay.TotalSeconds} seconds");
                    }

                    // Passing the token lets StopAsync cut the wait short. The resulting
                    // TaskCanceledException is handled below.
                    await Task.Delay(delay, token);
                }
                catch (TaskCanceledException)
                {
                    // Only a cancelled delay ends the loop. All other failures fall through to the
                    // general handler and the loop keeps going.
                    _logger.LogInformation("Sync loop cancelled.");
                    break;
                }
                catch (Exception ex)
                {
                    // Failures in loading settings, the null check, the connection probe or
                    // reading EnableSync end up here. Sync catches its own errors.
                    _logger.LogError(ex, "Error in sync loop");
                    // A failed cycle waits as a finished one does; cancelling ends the wait and the
                    // loop.
                    await Task.Delay(TimeSpan.FromMilliseconds(_settings?.SyncInterval ?? 60000), token).ContinueWith(_ => { });
                }
            }
        }

        /// <summary>
        /// Проверяет, не выполняется ли уже синхронизация, при необходимости начинает её.
        /// </summary>
        private async Task Sync()
        {
            // Позволяет только одной синхронизации выполняться 
            bool lockAcquired = await _syncLock.WaitAsync(0);
            // WaitAsync(0) returns false at once when the count is taken. A loop cycle that hits
            // this simply waits for its next interval.
            if (!lockAcquired)
            {
                _logger.LogInformation("Sync is already running");
                return;
            }

            try
            {
                // Reloads the settings so a run started from ForcedSync also uses the current
                // database values. This replaces the copy the loop loaded.
                _settings = await DbWork.GetSettings();

                // Returning here still goes through the finally block, so the lock is released.
                if (!_settings.EnableSync)
                {
                    return;
                }

                _logger.LogInformation("Synchronization started");
                // These start values come from the persisted sync times, or from the current UTC
                // time when nothing has been saved yet.
                _getUserTime = _settings.SyncGetTime ?? DateTime.UtcNow;
                _sendUserTime = _settings.SyncSendTime ?? DateTime.UtcNow;

                // A failure in the complex-info exchange is logged and rethrown to the outer
                // handler. That skips user, event and video sync for this run.
                try
                {
                    await SyncComplexInfoAsync(_settings);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in sync. SetOnlineTime");
                    throw;
                }

                // SyncOnlyUsersAsync catches its own errors, so events and videos are still sent
                // after a failed user sync.
                await SyncOnlyUsersAsync(_settings.EnableUsersSync);
                await SyncWithoutUsers();

                return;
            }
            catch (Exception ex)
            {
                // Errors are logged and not passed on. Neither the loop nor ForcedSync sees that a
                // sync failed.
                _logger.LogError(ex, "Error in sync");
                return;
            }
            finally
            {
                // This reads the settings reloaded at the start of Sync, which may be null.
                if (_settings?.EnableSync == true)
                {
                    // Logs the end only for runs that got past the EnableSync check. Disabled
                    // cycles stay silent.
                    _logger.LogInformation("Synchronization ended");
                }
                // Every path that reaches this finally block took the lock, so this release always
                // matches the successful WaitAsync above.
                _syncLock.Release();
            }
        }

        private async Task SyncWithoutUsers()
        {

            // NewSyncEnabled chooses one of two paths: a combined upload of each event with its
            // video, or a batch of events followed by separate video uploads.
            if (_settings.NewSyncEnabled)
            {
                try
                {
                    await SaveEventWithVideo(_settings);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in sync. SaveEventWithVideo");
                }
            }
            else
            {
                // Each step catches its own errors, so a failed history batch does not stop the
                // video step.
                try
                {
                    await SaveHistoryListAsync(_settings);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in sync. SaveHistoryListAsync");
                }

                try
                {
                    // SaveVideoAsync uploads only videos whose event is already marked
                    // synchronized. Running it after the history batch lets videos of events
                    // accepted in this same cycle go out now.
                    await SaveVideoAsync(_settings);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in sync. SaveVideoAsync");
                }
            }
        }

        private async Task SyncOnlyUsersAsync(bool syncUsersSetting)
        {
            // Wait(0) returns false while the count is taken, which means users were synced
            // within the last hour. When it succeeds, the count is taken and never released here,
            // so the next Wait(0) fails until ResetSemaphore releases it.
            bool syncUsersLockAcquired = _resetAllowUserSyncLock.Wait(0);
            // User sync is skipped only when the count is taken and EnableUsersSync is off. For
            // example, with the setting off, the first cycle takes the count and syncs. The next
            // cycle finds it taken, skips, clears _syncUsersAllowed and schedules the reset. About
            // an hour later the count is back, so users sync again.
            if (!syncUsersLockAcquired && !syncUsersSetting)
            {
                _logger.LogDebug("Synchronization, SyncOnlyUsersAsync: Синхронизация пользователей еще не разрешена");
                _syncUsersAllowed = false;
                // This is started and not awaited, so Sync goes on to events and videos.
                // ResetSemaphore starts a new reset only if none is pending, so repeated skips
                // within the hour do not pile up releases.
                Task.Run(() =>
                {
                    ResetSemaphore();
                });
                return;
            }

            _logger.LogInformation("Synchronization, SyncOnlyUsersAsync: Запуск синхронизации пользователей");

            try
            {
                // When EnableUsersSync is on, users sync on every cycle whatever the semaphore
                // state is. Otherwise the flag, which starts true and is set back to true by the
                // reset, decides.
                if (_settings.EnableUsersSync || _syncUsersAllowed)
                {
                    // Local changes are sent to the server before server-side changes are pulled.
                    await SendUsersBetterAsync(_settings);
                    await GetUsersBetterAsync(_settings);
                }
                return;
            }
            catch (Exception ex)
            {
                // Errors from either direction, including terminal failures during the pull, end
                // user sync for this run only.
                _logger.LogError(ex, "Error in sync. Sending or Receiving users");
                return;
            }
        }

        /// <summary>
        /// Запускает задачу для сброса семафора
        /// </summary>
        private void ResetSemaphore()
        {
            // Starts a new reset only when none exists or the last one has finished, so at most
            // one delayed release is pending at any time.
            if (_resetTask == null || _resetTask.IsCompleted)
            {
                _resetTask = Task.Run(async () =>
                {
                    // The count was taken by an earlier successful Wait(0) in SyncOnlyUsersAsync;
                    // it is given back after the one-hour delay below.
                    try
                    {
                        // The delay takes no token, so stopping the service does not shorten the
                        // one-hour wait.
                        await Task.Delay(TimeSpan.FromHours(1));
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogInformation(ex, "Reset Task was canseled");
                        return;
                    }
                    finally
                    {
                        // A reset is scheduled only after a cycle found the count taken, so this
                        // brings it back to 1. SemaphoreSlim(1, 1) throws SemaphoreFullException
                        // if Release is called while the count is already free.
                        _resetAllowUserSyncLock.Release();
                        _syncUsersAllowed = true;
                    }
                });
            }
        }

        /// <summary>
        /// Подготавливает список событий в историю с локального сервера и отправляет на основной.
        /// </summary>
        private async Task SaveHistoryListAsync(Settings settings)
        {
            // Uses the same event set that BuildLocalComplexInfo reports as NotSyncedEventsCount.
            var syncHistory = await DbWork.GetSyncHistory();

            // When there are no pending events, no request is sent.
            if (syncHistory == null || syncHistory.Length == 0)
            {
                return;
            }

            _logger.LogInformation("Synchronization, SaveHistoryListAsync: Подготовка событий");

            List<HistoryDto> historyDtoList = new List<HistoryDto>();

            foreach (var item in syncHistory)
            {
                historyDtoList.Add(new HistoryDto
                {
                    UserId = item.UserId,
                    InnerId = item.Id,
                    Temperature = item.Temperature,
                    Alcohol = item.Alcohol,
                    Status = item.Status,
                    DateTime = item.DateTime,
                    Client = new ClientModel { HostName = settings.HostName },
                    ManyFaces = item.ManyFaces,
                });
            }

            // All pending events go in one POST, in the order of syncHistory. The reply relies on
            // that order.
            var response = await _httpService.PostAsync(
                settings.SyncServerAddress + "/api/Home/SaveHistoryListNew",
                historyDtoList
            );

            // A missing or non-200 response throws before anything is marked synced.
            // SyncWithoutUsers catches the exception, and every event in the batch stays pending.
            if (response?.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception("SaveHistoryListAsync failed");
            }

            string json = await response.Content.ReadAsStringAsync();
            // The reply is a list of booleans that matches the request by position, not by id.
            var result = JsonSerializer.Deserialize<List<bool>>(json);

            // Обрабатываем результат
            var i = 0;
            // For example, three events answered with [true, false, true]: events 0 and 2 are
            // marked synced and event 1 stays pending for the next batch. If the reply is shorter
            // than the batch, the events left over are not marked.
            foreach (var status in result)
            {
                if (status)
                {
                    var id = syncHistory[i].Id;
                    await DbWork.SetSyncStatus<HistoryEvent>(id.ToString());
                    _logger.LogInformation("Synchronization. Событие сохранено: {@HistoryDto}", syncHistory[i]);
                }
                else
                {
                    _logger.LogInformation("Synchronization. Событие не было сохранено: {@HistoryDto}", syncHistory[i]);
                }
                i++;
            }
        }

        /// <summary>
        /// Делает запрос на сервер, указывая, что вы "онлайн" в данный момент.
        /// </summary>
        private async Task SetOnlineTimeAsync(Settings settings)
        {
            _logger.LogInformation("Synchronization. Старт SetOnlineTime");

            var dto = new ComplexDto
            {
                Hostname = settings.HostName,
                Aliasname = settings.AliasName,
            };

            var response = await _httpService.PostAsync(
                $"{settings.SyncServerAddress}/api/Home/SetOnlineTime",
                dto
            );
            if (response?.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception("SetOnlineTime failed");
            }

            _logger.LogInformation("Synchronization. Конец SetOnlineTime");
        }

        /// <summary>
        /// Posts a snapshot of the local settings and counts. The server answers with a Winner, and
        /// local settings change only when the server's side wins.
        /// </summary>
        private async Task SyncComplexInfoAsync(Settings settings)
        {
            _logger.LogInformation("Synchronization. Старт SyncComplexInfo");

            var localDto = await BuildLocalComplexInfo(settings);

            var response = await _httpService.PostAsync(
                $"{settings.SyncServerAddress}/api/Home/SyncComplexInfo",
                localDto
            );

            // The exception thrown here makes Sync skip the rest of the run.
            if (response?.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception("SyncComplexInfo failed");
            }

            // ReadFromJsonAsync uses the web serializer defaults, so property names in the reply
            // match without regard to case.
            var syncResult = await response.Content.ReadFromJsonAsync<ComplexInfoSyncResultDto>();
            if (syncResult == null)
            {
                throw new Exception("SyncComplexInfo empty result");
            }

            // Any other Winner value, including null, leaves local settings as they are.
            if (string.Equals(syncResult.Winner, "server", StringComparison.OrdinalIgnoreCase))
            {
                // The new values are saved to the database, and the loop's next GetSettings call
                // picks them up.
                await ApplyServerSettingsLocally(syncResult.ComplexInfo);
                _logger.LogInformation("Synchronization. Приняты серверные настройки (server newer).");
            }

            _logger.LogInformation("Synchronization. Конец SyncComplexInfo");
        }

        private async Task<ComplexInfoDto> BuildLocalComplexInfo(Settings settings)
        {
            // The context comes from its own scope, which is disposed together with the context
            // when the method returns.
            using var scope = ServiceActivator.GetScope(null);

            var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
            ArgumentNullException.ThrowIfNull(dbContext, nameof(dbContext));

            // Получаем количества
            var usersCount = await dbContext.Users.Where(x => x.Status != UserStatus.Removed).CountAsync();
            // Only the lengths of these two collections are used. A null result counts as 0.
            var videos = await DbWork.GetNotSyncedHistoryVideos();
            var history = await DbWork.GetSyncHistory();

            // Маппинг через рефлексию
            var dto = new ComplexInfoDto();

            // Every public Settings property whose name matches a writable ComplexInfoDto property
            // is copied; the rest are ignored. For example, Settings.TimeOut goes into
            // dto.TimeOut. If the types do not fit, SetValue throws an ArgumentException.
            var sourceProps = typeof(Settings).GetProperties();
            var destProps = typeof(ComplexInfoDto).GetProperties().ToDictionary(p => p.Name);

            foreach (var p in sourceProps)
            {
                if (destProps.TryGetValue(p.Name, out var dstProp) && dstProp.CanWrite)
                {
                    var value = p.GetValue(settings);
                    dstProp.SetValue(dto, value);
                }
            }

            // Переопределяем некоторые поля
            dto.UsersCount = usersCount;
            // The counts are set after the reflective copy, so they override any Settings property
            // with the same name.
            dto.NotSyncedVideosCount = videos?.Count() ?? 0;
            dto.NotSyncedEventsCount = history?.Count() ?? 0;
             
            return dto;
        }

        /// <summary>
        /// Loads a fresh settings record, stamps ChangeTimeUtc with the current UTC time, takes
        /// over the server's values and saves the record.
        /// </summary>
        private async Task ApplyServerSettingsLocally(ComplexInfoDto serverComplexInfo)
        {
            var localSettings = await DbWork.GetSettings();
            if (localSettings == null)
            {
                throw new Exception("Settings is null");
            }

            localSettings.ChangeTimeUtc = DateTimeOffset.UtcNow;

            // TimeOut is always replaced, even with an empty value from the server. SyncInterval
            // is replaced only when the server sends one; a null interval keeps the local value.
            localSettings.TimeOut = serverComplexInfo.TimeOut;
            if (serverComplexInfo.SyncInterval.HasValue)
            {
                localSettings.SyncInterval = serverComplexInfo.SyncInterval.Value;
            }

            await DbWork.SaveSettings(localSettings);
        }

        /// <summary>
        /// Стягиваем пользователей с удалённого сервера, где пользователь ChangeTime > _userChangeTime.
        /// </summary>
        private async Task GetUsersBetterAsync(Settings settings)
        {
            using var scope = ServiceActivator.GetScope(null);

            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            _logger.LogInformation("Synchronization. GetUsersBetterAsync: Выгрузка данных из базы о пользователях и их времени изменения");
            // Sends the local user ids and change times. The server replies with either a list of
            // user ids to pull or a body containing NoUsersToSync.
            var usersInDb = await DbWork.GetUsersWithChangeTime(context);
            var response = await _httpService.PostAsync(
                settings.SyncServerAddress + "/api/Home/SyncUsers",
                usersInDb
            );

            // A failed request ends the pull without throwing, so the rest of Sync goes on
            // normally.
            if (response?.StatusCode != System.Net.HttpStatusCode.OK)
            {
                return;
            }

            var json = await response.Content.ReadAsStringAsync();
            // This is a substring check, so any body that contains the marker counts as nothing to
            // pull.
            if (json.Contains("NoUsersToSync"))
            {
                return;
            }

            // A JSON null reply becomes an empty list, and the loop below then does nothing.
            var updatedUsers = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();

            // Case-insensitive matching is used for the user payloads only. The id list above uses
            // default options.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            foreach (var userId in updatedUsers)
            {
                // Each user is fetched in its own request. A non-200 answer skips that user
                // without moving the saved sync time.
                var getUserResponse = await _httpService.GetAsync(
                    $"{settings.SyncServerAddress}/api/Home/GetUserWithPhotosById?userId={userId}"
                );

                if (getUserResponse?.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    continue;
                }

                var userJson = await getUserResponse.Content.ReadAsStringAsync();

                var userWithPhotos = JsonSerializer.Deserialize<UserWithImages>(userJson, jsonOptions);

                // A null payload throws. That ends the pull, but users handled earlier stay saved
                // along with their sync times.
                ArgumentNullException.ThrowIfNull(userWithPhotos, nameof(userWithPhotos));
                var currentUser = await UsersDbMethods.GetUserById(userWithPhotos.User.Id, context);

                // A user the server marks Removed and who is not known locally is never added. The
                // sync time still moves past that user.
                if (currentUser == null && userWithPhotos.User.Status != UserStatus.Removed)
                {
                    _logger.LogInformation("Synchronization. Добавление пользователя");
                    // Terminal registration happens only when EnableTerminal is on and the name
                    // does not start with the given prefix. Otherwise IdTerminal is set to an
                    // empty string.
                    if (settings.EnableTerminal && userWithPhotos.User.Name.StartsWith("Градиент") == false)
                    {
                        var responseTerminal = await TerminalDatabaseManipulation.CreateUserTerminalAsync(userWithPhotos);
                        var res = JsonSerializer.Deserialize<TabletResponseModel>(responseTerminal);
                        // Status 0 counts as success and supplies the terminal PersonId. Any other
                        // answer throws "tab error", which stops the pull before the user is added
                        // to the database.
                        if (res != null && res.status == 0)
                        {
                            userWithPhotos.User.IdTerminal = res.data.PersonId;
                        }
                        else
                        {
                            throw new Exception("tab error");
                        }

                    }
                    else
                    {
                        userWithPhotos.User.IdTerminal = "";
                    }
                    await UsersDbMethods.AddUser(userWithPhotos, context);
                }

                if (currentUser != null)
                {
                    // For a known user, Removed leads to deletion and every other status, Normal,
                    // Driver or any new value, leads to an update.
                    switch (userWithPhotos.User.Status)
                    {
                        case UserStatus.Normal:
                        case UserStatus.Driver:
                        default:
                            _logger.LogInformation("Synchronization. Обновление пользователя");
                            if (settings.EnableTerminal && userWithPhotos.User.Name.StartsWith("Градиент") == false)
                            {
                                await TerminalDatabaseManipulation.UpdateUserTerminalAsync(userWithPhotos);
                            }


                            await UsersDbMethods.UpdateUser(userWithPhotos, context);
                            break;
                        case UserStatus.Removed:
                            _logger.LogInformation("Synchronization. Удаление пользователя");
                            if (settings.EnableTerminal && userWithPhotos.User.Name.StartsWith("Градиент") == false)
                            {
                                // The terminal removal uses the local user's id, and the database
                                // removal uses the server's user object.
                                await TerminalDatabaseManipulation.RemoveUsersTerminalsAsync([currentUser.Id]);
                            }


                            var result = await UsersDbMethods.RemoveUser(userWithPhotos.User, context);

                            _logger.LogInformation("Synchronization. Результат удаление пользователя: {result}", result);
                            break;
                    }
                }

                // The time moves forward after each user, so an error later on still keeps the
                // progress made. For example, if user A (changed at 10:00) succeeds and user B
                // (10:05) throws, 10:00 is what stays saved.
                _getUserTime = userWithPhotos.User.ChangeTime;
                await DbWork.SaveSyncTime(_getUserTime, true);
            }
        }

        /// <summary>
        /// Отправляем на сервер пользователей, у которых локальный ChangeTime > lastSyncTime.
        /// </summary>
        private async Task SendUsersBetterAsync(Settings settings)
        {
            using var scope = ServiceActivator.GetScope(null);
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            _logger.LogInformation("Synchronization. SendUsersBetterAsync: Выгрузка данных из базы о пользователях и их времени изменения");
            // Gets the server's list of user ids with change times. DbWork.GetUsersToSendIds
            // compares it with local data to choose which ids to send.
            var sendUserResponse = await _httpService.GetAsync(
                settings.SyncServerAddress + "/api/Home/GetUserIdsWithChangedAt"
            );

            // A failed request ends the send without throwing, so the pull that follows still
            // runs.
            if (sendUserResponse?.StatusCode != System.Net.HttpStatusCode.OK)
            {
                return;
            }

            var response = await sendUserResponse.Content.ReadAsStringAsync();
            var mainServerUsersChangedAts = JsonSerializer.Deserialize<List<UserIdWithChangedAtDto>>(response)
                                         ?? new List<UserIdWithChangedAtDto>();
            List<string> usersToSend = await DbWork.GetUsersToSendIds(context, mainServerUsersChangedAts);

            if (usersToSend.Count == 0)
            {
                return;
            }

            for (int i = 0; i < usersToSend.Count; i++)
            {
                var currentUser = await UsersDbMethods.GetUserById(usersToSend[i]);
                var photos = await UsersDbMethods.GetUserPhotosWithNumber(usersToSend[i]);

                // A chosen id with no local user throws. That ends the send, and users after it
                // wait for a later cycle.
                ArgumentNullException.ThrowIfNull(currentUser, nameof(currentUser));
                _logger.LogInformation("Synchronization. Добавление пользователя с id: {id} name: {name} hostname: {hostname}", currentUser.Id, currentUser.Name, settings.HostName);
                // HostName is read from the _settings field, not from the parameter. When Sync
                // makes this call, both refer to the same settings.
                var dto = new UserWithImagesSyncDto
                {
                    User = new UserSyncDto
                    {
                        Id = currentUser.Id,
                        Name = currentUser.Name,
                        Sex = currentUser.Sex,
                        Role = currentUser.Role,
                        HostName = _settings?.HostName,
                        Status = currentUser.Status,
                        ChangeTime = currentUser.ChangeTime,

                        // Доп. поля
                        ExtraProperty1 = currentUser.ExtraProperty1,
                        ExtraProperty2 = currentUser.ExtraProperty2,
                        ExtraProperty3 = currentUser.ExtraProperty3
                    },
                    ImagesWithNumber = photos
                };

                var sendResponse = await _httpService.PostAsync(
                    settings.SyncServerAddress + "/api/Home/SaveUserWithPhotos",
                    dto
                );

                // A failed upload is logged and the loop moves on. Only users the server accepts
                // with 200 are marked synced.
                if (sendResponse?.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    _logger.LogError("Synchronization. Error saving user on sync server " + currentUser.Id);
                }
                else
                {
                    _logger.LogInformation("Syncronization. Status Code: {response}, userId: {id}", sendResponse.StatusCode, currentUser.Id);
                    await DbWork.SetSyncStatus<User>(currentUser.Id);
                }
            }
        }


        /// <summary>
        /// Отправляет видео и событие на сервер. 
        /// </summary>
        private async Task SaveEventWithVideo(Settings settings)
        {
            // Both queries start before either is awaited, so they run at the same time.
            var syncHistoryTask = DbWork.GetSyncHistory();
            var videosTask = DbWork.GetNotSyncedHistoryVideos();

            // Ждём, пока обе задачи завершатся
            await Task.WhenAll(syncHistoryTask, videosTask);
            var syncHistory = syncHistoryTask.Result;
            var videos = videosTask.Result;

            // Events go out on this path only as part of a video pair. With no pending video,
            // pending events are left alone, and the other way round.
            if (syncHistory == null || syncHistory.Length == 0 || videos.Count == 0)
            {
                return;
            }

            // The loop goes over videos, and each video looks up its own event.
            foreach (var video in videos)
            {
                var passEvent = await DbWork.GetHistoryById(video.HistoryEventId);
                // When the event is already synchronized, the video is marked synced without being
                // uploaded.
                if (passEvent.Synchronized == true)
                {
                    await DbWork.SetSyncStatus<HistoryVideo>(video.Id.ToString());
                    continue;
                }

                var historyDto = new HistoryDto
                {
                    UserId = passEvent.UserId,
                    InnerId = passEvent.Id,
                    Temperature = passEvent.Temperature,
                    Alcohol = passEvent.Alcohol,
                    Status = passEvent.Status,
                    DateTime = passEvent.DateTime,
                    Client = new ClientModel { HostName = settings.HostName },
                    ManyFaces = passEvent.ManyFaces,
                };

                var saveVideoDto = new SaveVideoDto
                {
                    HistoryVideo = video,
                    Client = new ClientModel { HostName = settings.HostName }
                };

                var requestBody = new EventWithVideoRequestDto
                {
                    Event = historyDto,
                    Video = saveVideoDto
                };

                // This overload also takes the video's file path and a name for the DTO, so the
                // event, its video record and the file are sent in one request.
                var response = await _httpService.PostAsync(
                    settings.SyncServerAddress + "/api/Home/SaveEventWithVideo",
                    requestBody,
                    video.FilePath,
                    "EventWithVideoRequestDto"
                );

                // On failure, neither the event nor the video is marked, so both stay pending.
                if (response?.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    _logger.LogError("Synchronization. Error saving video and event pair, video id: {VId}, event: {VHistoryEvent}", video.Id, passEvent);
                }
                else
                {
                    // Обновляем статусы
                    var setStatusEventTask = DbWork.SetSyncStatus<HistoryEvent>(passEvent.Id.ToString());
                    // The event and the video are marked synced at the same time, only after a 200
                    // answer.
                    var setStatusVideoTask = DbWork.SetSyncStatus<HistoryVideo>(video.Id.ToString());
                    await Task.WhenAll(setStatusEventTask, setStatusVideoTask);
                }
            }
        }

        /// <summary>
        /// Отдельно отправляет видео
        /// </summary>
        [Obsolete("Это для работы со старой версией алкотестера")]
        private async Task SaveVideoAsync(Settings settings)
        {
            List<HistoryVideo> videos = await DbWork.GetNotSyncedHistoryVideos();
            if (videos.Count == 0)
            {
                return;
            }

            var brokenVideos = new List<int>();
            foreach (var video in videos)
            {
                var historyDto = await DbWork.GetHistoryById(video.HistoryEventId);
                // Videos whose event is missing or not yet synchronized are skipped and stay
                // pending until a history batch marks the event.
                if (historyDto == null || historyDto.Synchronized == false)
                {
                    _logger.LogInformation($"Видео {video.Id} пропущено, так как событие {video.HistoryEventId} не синхронизировано");
                    continue;
                }

                // Records whose file is gone from disk are collected instead of uploaded, and are
                // removed after the loop.
                if (!File.Exists(video.FilePath))
                {
                    brokenVideos.Add(video.Id);
                    var link = Path.GetFileName(video.FilePath);
                    _logger.LogWarning("Synchronization. Ссылка на удаленное видео: {Link}, Его Id: {id}", link, video.Id);
                    continue;
                }

                var saveVideoDto = new SaveVideoDto
                {
                    HistoryVideo = video,
                    Client = new ClientModel { HostName = settings.HostName }
                };

                // Sends the video record together with the file at FilePath under the given name.
                var response = await _httpService.PostAsync(
                    settings.SyncServerAddress + "/api/Home/SaveVideo",
                    saveVideoDto,
                    video.FilePath,
                    "videoEventDtoJson"
                );

                // A failed upload leaves the video pending for the next cycle. Only a 200 answer
                // marks it synced.
                if (response?.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    _logger.LogError($"Synchronization. Error saving video {video.Id}");
                }
                else
                {
                    await DbWork.SetSyncStatus<HistoryVideo>(video.Id.ToString());
                    _logger.LogInformation("Synchronization. Видео сохранено");
                }
            }

            // Broken records are removed in one call after every video has been tried.
            if (brokenVideos.Any())
            {
                _logger.LogWarning("Synchronization. Были найдены ссылки на несуществующие видео");
                await DbWork.RemoveBrokenVideos(brokenVideos);
            }
        }
        /// <summary>
        /// Returns true only for a 200 answer to a GET on the given URL. A null response gives
        /// false, and exceptions from the request are passed to the caller.
        /// </summary>
        public static async Task<bool> CheckConnection(string url, HttpService httpService)
        {
            var response = await httpService.GetAsync(url);
            if (response?.StatusCode != System.Net.HttpStatusCode.OK)
            {
                return false;
            }
            return true;
        }


        #endregion [Синхронизация]
    }
}
