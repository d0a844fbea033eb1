/*
 * Static data-access helpers for users, history events, videos, unidentified faces and the single
 * application settings row. Most methods open their own service scope through
 * ServiceActivator.GetScope, resolve ApplicationDbContext from it, and dispose both when the
 * method returns, so entities they return are no longer tracked by any live context. The settings
 * row is read with FirstOrDefault, so the first row stands for the settings. Records carry a
 * Synchronized flag: GetNotSyncedHistoryVideos and GetSyncHistory select rows where it is false,
 * and SetSyncStatus sets it to true. GetUsersWithChangeTime and GetUsersToSendIds instead use a
 * context that the caller passes in and owns.
 */
using System.Data;
using System.Globalization;
using local_api.Models;
using local_api.Models.Database;
using local_api.Models.Dto;
using local_api.Models.Tablet;
using local_api.Service;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace local_api.Data.Database;

public class DbWork
{
    /// <summary>
    /// Looks a user up by exact Id and ignores the Removed status, so a removed user is still
    /// returned; returns null when no row matches.
    /// </summary>
    public static async Task<User?> GetUserById(string userId)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        // A null context means the scope could not supply ApplicationDbContext; this and similar
        // methods throw ArgumentNullException in that case instead of returning an empty result.
        ArgumentNullException.ThrowIfNull(dbContext);

        var user = await dbContext.Users
            .Where(u => u.Id == userId)
            .FirstOrDefaultAsync();

        return user;
        
    }
    
    /// <summary>
    /// Получить объект истории по id
    /// </summary>
    /// <param name="eventId"></param>
    /// <returns> </returns>
    public static async Task<HistoryEvent?> GetHistoryById(int eventId)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);


        // FirstOrDefault on the key gives null for an unknown id rather than throwing.
        var historyEvent = await dbContext.HistoryEvents
            .Where(e => e.Id == eventId)
            .FirstOrDefaultAsync();

        return historyEvent;
    }

    /// <summary>
    /// Список не синхронизированных видео
    /// </summary>
    /// <returns> </returns>
    public static async Task<List<HistoryVideo>> GetNotSyncedHistoryVideos()
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);
        
        // The whole unsynchronized set is loaded with no limit, unlike GetSyncHistory, which caps
        // its batch.
        var notSyncedHistoryVideos = await dbContext.HistoryVideos.Where(x => !x.Synchronized).ToListAsync();

        return notSyncedHistoryVideos;
    }

    /// <summary>
    /// Сохранить объект историиии
    /// </summary>
    /// <param name="historyVideo"></param>
    /// <returns></returns>
    public static async Task<HistoryVideo> SaveHistoryVideo(HistoryVideo historyVideo)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);
        
        // After SaveChangesAsync, EF writes store-generated values such as the key back into this
        // tracked entity, so the returned Entity carries them.
        var saved = await dbContext.HistoryVideos.AddAsync(historyVideo);

        await dbContext.SaveChangesAsync();

        return saved.Entity;

    }

    /// <summary>
    /// Получить настройки
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Exception"> </exception>
    public static async Task<Settings?> GetSettings()
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);

        // No ordering is applied, so the first row the database returns is treated as the
        // settings; null when the table is empty.
        var settings = await dbContext.AppSettings.FirstOrDefaultAsync();

        return settings;
    }

    /// <summary>
    /// Изменить настройки
    /// </summary>
    /// <param name="newSettings"></param>
    /// <returns></returns>
    /// <exception cref="Exception"> </exception>
    public static async Task<Settings?> SaveSettings(Settings newSettings)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        // Validation and a missing context both return null, so a caller cannot tell them apart;
        // for example, SyncInterval 10000 is rejected while 15000 is accepted.
        if (dbContext == null || newSettings.SyncInterval < 15000 || newSettings.UserTimeout < 0)
            return null;

        var currentSettings = await dbContext.AppSettings.FirstOrDefaultAsync();

        // With no stored row, the incoming object is inserted as the settings and stamped with the
        // current UTC time.
        if (currentSettings == null)
        {
            newSettings.ChangeTimeUtc = DateTimeOffset.UtcNow; 
            dbContext.AppSettings.Add(newSettings);
        }
        else
        {
            // The change time is refreshed only when TimeOut or SyncInterval differ; edits to any
            // other field keep whatever ChangeTimeUtc newSettings already carries.
            if (currentSettings.TimeOut != newSettings.TimeOut ||
                currentSettings.SyncInterval != newSettings.SyncInterval)
            {
                newSettings.ChangeTimeUtc =
                    DateTimeOffset.UtcNow; // время покажет когда на клиенте влепить новые настройки
            }


            // SetValues copies every scalar property of newSettings onto the tracked row, so EF
            // marks only the values that actually differ as modified.
            dbContext.Entry(currentSettings).CurrentValues.SetValues(newSettings);
        }
            
        

        await dbContext.SaveChangesAsync();

        // Returns the incoming object, not the tracked row, so its ChangeTimeUtc is the one set
        // above or the one the caller passed in.
        return newSettings;
    }

    /// <summary>
    /// Получить настройки
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Exception"> </exception>
    public static Settings? ReadSettings()
    {
        // Synchronous twin of GetSettings for callers that cannot await; it uses the same
        // first-row rule.
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);

        var settings = dbContext.AppSettings.FirstOrDefault();

        return settings;
    }
    
    /// <summary>
    /// Сохранить событие в историю
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="resultValid"></param>
    /// <param name="userId"></param>
    /// <param name="temperature"></param>
    /// <param name="manyFaces"></param>
    /// <param name="time"></param>
    /// <returns></returns>
    public static async Task<HistoryEvent?> SaveHistoryEvent(Settings settings, string resultValid, string userId, string temperature, bool manyFaces, DateTime time)
    {
        // Alcohol defaults to 0 and status to accepted, and these stay unchanged when alcohol
        // checking is disabled.
        double value = 0;
        var status = EventStatus.accepted;

        // With temperature checking off, the stored temperature is forced to "0.00" whatever the
        // device sent.
        temperature = settings.EnableTemperature ? temperature : "0.00";

        if (settings.EnableAlcohol)
        {
            if (resultValid != null)
            {
                // A comma marks a ru-RU decimal: "0,15" parses as 0.15, and "0.15" goes through
                // the invariant culture to the same value; the result is rounded to two places.
                value = Math.Round(resultValid.Contains(",")
                    ? double.Parse(resultValid, NumberStyles.Any, new CultureInfo("ru-RU"))
                    : double.Parse(resultValid, NumberStyles.Any, CultureInfo.InvariantCulture), 2); 
            
                // Any positive reading declines the pass, so 0.01 is declined and 0.00 is
                // accepted.
                if (value > 0)
                    status = EventStatus.declined; 
            } 
            else 
            { 
                // Alcohol checking is on but no reading arrived, so the event is recorded as an
                // error rather than accepted.
                status = EventStatus.error;
            }
        }
        
        
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        if (dbContext == null)
            return null;

        // Unknown user ids produce no history row and a null result, the same as a missing
        // context.
        var userExists = await dbContext.Users.AnyAsync(u => u.Id == userId);
        if (!userExists)
            return null;
        
        var newHistoryEvent = new HistoryEvent
        {
            UserId = userId,
            Temperature = temperature,
            Alcohol = value,
            Status = status,
            Synchronized = false,
            DateTime = time,
            ManyFaces = manyFaces
        };

        // Every new event starts unsynchronized, so the next GetSyncHistory batch can pick it up.
        var saved = dbContext.HistoryEvents.Add(newHistoryEvent);

        await dbContext.SaveChangesAsync();

        return saved.Entity;
    }

    /// <summary>
    /// создать нового пользователя 
    /// </summary>
    /// <param name="userWithImages">пользователь с фотографиями</param>
    /// <param name="tabletId">Id терминала</param>
    /// <returns> </returns>
    public static async Task<string?> CreateNewUser(UserWithImages userWithImages, string tabletId)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        // Unlike SaveHistoryEvent, no check is made that the Id is free; CheckIdAsync exists for
        // that.
        ArgumentNullException.ThrowIfNull(dbContext);


        var time = DateTime.UtcNow;
        // The terminal id comes from the parameter and not from the incoming user, and the role is
        // trimmed; a null role stays null.
        var newUser = new User
        {
            Id = userWithImages.User.Id,
            Name = userWithImages.User.Name,
            Sex = userWithImages.User.Sex,
            IdTerminal = tabletId,
            Role = userWithImages.User.Role?.Trim(),
            Synchronized = false,
            Status = UserStatus.NotRemoved,
            ChangeTime = DateTime.UtcNow
        };
        
        // The projection is lazy and is enumerated only at AddRange, so every photo receives the
        // user's Id and the same timestamp as the user's ChangeTime.
        var userPhotos = userWithImages.ImagesWithNumber.Select(i => new UserPhoto
        {
            UserId = newUser.Id,
            CreatedAt = newUser.ChangeTime,
            Image = i.Image,
            ImageNumber = i.Number
        });
        

        dbContext.Users.Add(newUser);
        
        // The user is saved before the photos, so the user row already exists when photos that
        // reference its Id are inserted.
        await dbContext.SaveChangesAsync();

        dbContext.UserPhotos.AddRange(userPhotos);
        await dbContext.SaveChangesAsync();
            
        // An empty string is the only value this method returns, so callers receive it when both
        // saves complete.
        return string.Empty;
    }

    /// <summary>
    /// Проверить есть ли пользователь с таким Id
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static async Task<string?> CheckIdAsync(string userId)
    {
        // Inverted-looking contract: an empty string means no active user holds this Id and it is
        // free; null means an active user exists or no context was available.
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        if (dbContext != null)
        {
            // Removed users are excluded, so the Id of a removed user counts as free.
            var user = await dbContext.Users
                .Where(x => x.Id == userId && x.Status != UserStatus.Removed)
                .FirstOrDefaultAsync();
            
            if (user == null)
                return string.Empty;
        }
        
        return null;
    }
    
    /// <summary>
    /// Выдает id турникета, куда назначен пользователь
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static async Task<string> GetTabletIdAsync(string userId)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        if (dbContext != null)
        {
            // Only the terminal column is projected; a removed or unknown user yields null here
            // and an empty string from the method.
            var tabletId = await dbContext.Users
                .Where(x => x.Id == userId && x.Status != UserStatus.Removed)
                .Select(x => x.IdTerminal)
                .FirstOrDefaultAsync();

            if (tabletId != null)
                return tabletId;
            
        }
        
        return string.Empty;
    }

    
    /// <summary>
    /// Получить роль пользователя по id
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static async Task<string?> GetUserRole(string userId)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        if (dbContext != null)
        {
            // No status filter is applied, so a removed user's role is still returned; null means
            // no user or no context.
            var userRole = await dbContext.Users
                .Where(u => u.Id == userId)
                .Select(u => u.Role)
                .FirstOrDefaultAsync();

            return userRole;
        }

        return null;
    }
    
    //Запись в историю неопознанных лиц
    public static async Task SaveUnidUserAsync(string picUrl)
    {
        using var serviceScope = ServiceActivator.GetScope();

        //записываем его в бд 
        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();
        
        if (dbContext != null)
        {
            // Each record expires one day after capture, marked by LifeEnd.
            var unidUrl = new UnIdentifiedUser
            {
                UrlFoto = picUrl,
                DateTime = DateTime.UtcNow,
                LifeEnd = DateTime.UtcNow.AddDays(1)
            };

            dbContext.UnIdentifiedUser.Add(unidUrl);
            await dbContext.SaveChangesAsync();
        }
            
    }

    /// <summary>
    /// Получить адрес турникета
    /// </summary>
    /// <returns></returns>
    public static async Task<string> GetTabletUrl()
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        if (dbContext == null)
          return string.Empty;
        // Unlike the other settings readers, this one reads only the row whose Id is 1; any other
        // row is ignored.
        var tabletUrl = await dbContext.AppSettings
            .Where( x => x.Id == 1)
            .Select(x => x.TabletAddress)
            .FirstOrDefaultAsync();
            
        if (tabletUrl != null) 
            return tabletUrl;
            
        return string.Empty;
    }

    /// <summary>
    /// Получить параметры смтп из бд
    /// </summary>
    ///<returns></returns>
    public static async Task<Settings?> ReadSmtpParams()
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);

        // Returns the first settings row in which all five SMTP fields are filled and the port is
        // non-zero, so a partial configuration yields null.
        var smtpParams = await dbContext.AppSettings
            .Where(x => x.SmtpServerAddress != string.Empty 
                        && x.SmtpServerPass != string.Empty 
                        && x.SmtpServerPort != 0 
                        && x.SmtpServerUser != string.Empty
                        && x.SmtpServerSendTo != string.Empty
                        )
            .FirstOrDefaultAsync();
        return smtpParams;
    }
    
    
    /// <summary>
    /// Получить несинхронизированные события из истории 
    /// </summary>
    /// <returns></returns>
    public static async Task<HistoryEvent[]?> GetSyncHistory()
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        if (dbContext == null)
            return null;

        // Batches are capped at 100 with no ordering; once SetSyncStatus marks events, they drop
        // out and the next call returns the rest.
        var history = await dbContext.HistoryEvents
            .Where(u => u.Synchronized == false)
            .Take(100)
            .ToArrayAsync();
        return history;
    }

    /// <summary>
    /// Установить статус синхронизации
    /// </summary>
    /// <param name="id"></param>
    public static async Task SetSyncStatus<T>(string id)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);

        // The type argument chooses the table; User ids are matched as strings while the history
        // tables use integer keys.
        if (typeof(T) == typeof(User))
        {
            var findUser = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == id);

            if (findUser != null)
            {
                findUser.Synchronized = true;
                await dbContext.SaveChangesAsync();
            }
        }
        else if (typeof(T) == typeof(HistoryEvent))
        {
            // Convert.ToInt32 throws FormatException for a non-numeric id such as "abc"; an
            // unknown numeric id finds nothing and changes nothing.
            var intId = Convert.ToInt32(id);

            var findEvent = await dbContext.HistoryEvents.FirstOrDefaultAsync(e => e.Id == intId);

            if (findEvent != null)
            {
                findEvent.Synchronized = true;
                await dbContext.SaveChangesAsync();
            }
        }
        else if (typeof(T) == typeof(HistoryVideo))
        {
            var intId = Convert.ToInt32(id);

            var findVideo = await dbContext.HistoryVideos.FirstOrDefaultAsync(v => v.Id == intId);

            if (findVideo != null)
            {
                findVideo.Synchronized = true;
                await dbContext.SaveChangesAsync();
            }
        }
        else
        {
            // Any other type argument is rejected at run time, since the generic parameter has no
            // constraint.
            throw new NotSupportedException($"Type {typeof(T).Name} is not supported");
        }
    }

    /// <summary>
    /// Записать в настройки время синхронизации на сервере/терминале
    /// </summary>
    /// <param name="syncTime"></param>
    /// <param name="getTime"></param>
    public static async Task SaveSyncTime(DateTime syncTime, bool getTime)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);
        
        // Both timestamps live on the settings row; without a row the method returns without
        // saving anything.
        var currentSettings = await dbContext.AppSettings.FirstOrDefaultAsync();
    
        if (currentSettings != null)
        {
            // getTime true records the time of the last download, false the time of the last
            // upload; ToUniversalTime treats a Local or Unspecified kind as local time before
            // converting.
            if (getTime)
                currentSettings.SyncGetTime = syncTime.ToUniversalTime();
            else
                currentSettings.SyncSendTime = syncTime.ToUniversalTime();

            await dbContext.SaveChangesAsync();
        }

    }

    /// <summary>
    /// Получить время прикладывания карты пользователя
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static async Task<DateTime?> GetUserPassTime(string userId)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        ArgumentNullException.ThrowIfNull(dbContext);

        // Only the LastPassTime column is read, with no Removed filter.
        var user = await dbContext.Users
            .Where(u => u.Id == userId)
            .Select(u => u.LastPassTime)
            .FirstOrDefaultAsync();
        
        return user;
    }

    /// <summary>
    /// Удалить не сохранившиеся видео
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public static async Task RemoveBrokenVideos(List<int> list)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        // The ids are sent to the database as a Contains filter; RemoveRange loads the matching
        // rows, and ids with no row are skipped, so an empty list deletes nothing.
        ArgumentNullException.ThrowIfNull(dbContext);

        //получить видео по id
        var brokenVideos = dbContext.HistoryVideos.Where(e => list.Contains(e.Id));

        //удалить videos    
        dbContext.HistoryVideos.RemoveRange(brokenVideos);
        
        //сохранить измененные данные
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Запущена ли программа в контейнере
    /// </summary>
    /// <returns></returns>
    public static bool IsContainerRuntime()
    {
        // The Docker marker file gives the fastest positive answer.
        if (File.Exists("/.dockerenv")) 
            return true;

        try  
        {
            // The cgroup file of process 1 names the container runtime on Linux; on other systems
            // the read fails and the empty catch turns that into false.
            var text = File.ReadAllText("/proc/1/cgroup");

            if (text.Contains("docker") || text.Contains("kubepods") || text.Contains("containerd")) 
                return true;

        } 
        catch { } 

        return false;
    }
    
    /// <summary>
    /// Добавить тестовых пользователей
    /// </summary>
    public static async Task InsertTestUsers()
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        if (dbContext == null) 
            return;

        // Both fixed test names are fetched in one query so that each can be checked separately
        // below.
        var users = await dbContext.Users
            .Where(u => u.Name == "Градиент Тест Тест"
                        || u.Name == "Градиент Тест2 Тест2")
            .ToListAsync();

        if (users.Count == 2)
            return;
        
        // Each missing test user is built from a stored device request under Scripts, relative to
        // the working directory; a missing file or invalid JSON throws.
        if (users.All(u => u.Name != "Градиент Тест Тест"))
        {
            var filePath = Path.Combine("Scripts", "single_face_request_user1.json");
            
            var jsonString = await File.ReadAllTextAsync(filePath);
            
            var tabletEvent = System.Text.Json.JsonSerializer.Deserialize<TabletEventModel>(jsonString);
            // Only the first face of the stored request is used.
            var userRequest = tabletEvent!.faces[0];
            
            //пользователь
            var user = UsersDbMethods.CreateUserFromFace(userRequest);
            
            // Photos returned by UsersDbMethods.GetUserPhotos are numbered from 1 in the order
            // they come back.
            UserWithImages model = new()
            {
                User = user,
                ImagesWithNumber = (await UsersDbMethods.GetUserPhotos(user.Id)).Select((image, i) => new UserImageWithNumber()
                {
                    Image = image,
                    Number = i + 1
                }).ToList()
            };
            
            // CreateNewUser opens its own scope and saves there, with an empty terminal id.
            await CreateNewUser(model, "");

        }
        
        if (users.All(u => u.Name != "Градиент Тест2 Тест2"))
        {
            var filePath = Path.Combine("Scripts", "single_face_request_user2.json");
            
            var jsonString = await File.ReadAllTextAsync(filePath);
            
            var tabletEvent = System.Text.Json.JsonSerializer.Deserialize<TabletEventModel>(jsonString);
            var userRequest = tabletEvent!.faces[0];
            
            //пользователь
            var user = UsersDbMethods.CreateUserFromFace(userRequest);
            
            UserWithImages model = new()
            {
                User = user,
                ImagesWithNumber = (await UsersDbMethods.GetUserPhotos(user.Id)).Select((image, i) => new UserImageWithNumber()
                {
                    Image = image,
                    Number = i + 1
                }).ToList()
            };
            
            await CreateNewUser(model, "");
        }
        
        
        // Changes made through CreateNewUser belong to its own context, not this one.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Получить все объекты пользователей
    /// </summary>
    /// <returns></returns>
    public static async Task<List<User>> GetUsers()
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();

        // Returns every user, removed ones included; the null-forgiving operator means a missing
        // context fails here with NullReferenceException.
        var users = await dbContext!.Users.ToListAsync();
        
        return users;
    }

    /// <summary>
    /// Получить имя хоста из настроек в бд
    /// </summary>
    /// <param name="connectionString"></param>
    /// <returns></returns>
    public static string ReadHostName(string connectionString)
    {
        // Reads through a raw Npgsql connection built from the given connection string, so it does
        // not depend on the service scope.
        string? hostName = "";
        try
        {
            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();

            string sql = "SELECT \"HostName\" FROM \"public\".\"AppSettings\" LIMIT 1";

            using var command = new NpgsqlCommand(sql, connection);
            using var reader = command.ExecuteReader(CommandBehavior.Default);

            if (reader.Read())
            {
                hostName = reader.GetString(0);
            }
        }
        catch (Exception)
        {
            // Any failure, such as an unreachable database, a missing table or a NULL HostName
            // (GetString throws on DBNull), falls back to the literal "Fresh-Install".
            hostName = "Fresh-Install";
        }
        
        // Only the text before the first slash is kept; with no slash the whole string is used,
        // and with no row it stays empty.
        var parts = hostName.Split('/');
        var hostnamePart = parts[0]; // Получаем первую часть, например "Терминал2"
        
        // Оставляем только английские буквы, цифры и подчеркивания
        var sanitized = System.Text.RegularExpressions.Regex.Replace(hostnamePart, @"[^a-zA-Z0-9_]", "");
        
        // Проверяем, что строка не пустая и начинается с буквы или подчеркивания
        if (!System.Text.RegularExpressions.Regex.IsMatch(sanitized, @"^[a-zA-Z_]"))
        {
            // Worked cases: "Fresh-Install" becomes "FreshInstall", "Node/2" becomes "Node", "2a"
            // becomes "_2a", and an empty result becomes "_".
            sanitized = "_" + sanitized; // Если нет, добавляем подчеркивание в начало
        }

        return sanitized;
    }

    /// <summary>
    /// Получить список id юзеров и времени изменения. Для ускорения синхронизации
    /// </summary>
    /// <param name="dbContext"></param>
    /// <returns></returns>
    public static async Task<Dictionary<string, DateTime>> GetUsersWithChangeTime(ApplicationDbContext dbContext)
    {
        // Uses the caller's context; the Ids become dictionary keys, so each must be unique.
        var users = await dbContext.Users
            .Select(u => new {u.Id, u.ChangeTime})
            .ToDictionaryAsync(u => u.Id, u => u.ChangeTime);

        return users;
    }

    /// <summary>
    /// Получить ID пользователей, которых нужно проверить
    /// </summary>
    /// <param name="dbContext"></param>
    /// <param name="usersOnServer"></param>
    /// <returns></returns>
    public static async Task<List<string>> GetUsersToSendIds(ApplicationDbContext dbContext, List<UserIdWithChangedAtDto> usersOnServer)
    {
        // An empty server list means every local user must be sent.
        if (usersOnServer.Count == 0)
            return await dbContext.Users
                .Select(u => u.Id)
                .ToListAsync();

        var hasUsers = await dbContext.Users
            .AnyAsync();

        // With no local users there is nothing to send, whatever the server holds.
        if (!hasUsers)
            return new();

        var serverIds = usersOnServer.Select(x => x.Id).ToList();

        // ToDictionary throws ArgumentException if usersOnServer contains the same Id twice.
        var serverChangedAtById = usersOnServer.ToDictionary(x => x.Id, x => x.ChangedAt);

        // Users absent from the server are always sent.
        var newIds = await dbContext.Users
            .Where(u => !serverIds.Contains(u.Id))
            .Select(u => u.Id)
            .ToListAsync();

        var terminalUsers = await dbContext.Users
            .Where(u => serverIds.Contains(u.Id))
            .Select(u => new { u.Id, u.ChangeTime })
            .ToListAsync();

        // A user present on both sides is sent only when its local ChangeTime is strictly later;
        // for example, if the server has A at 10:00 and B at 12:00 and the terminal has A at
        // 11:00, B at 12:00 and C, the result is C then A.
        var modifiedIds = terminalUsers
            .Where(u => serverChangedAtById.TryGetValue(u.Id, out var changedAt) && u.ChangeTime > changedAt)
            .Select(u => u.Id)
            .ToList();

        newIds.AddRange(modifiedIds);

        // Distinct guards against an Id landing in both lists; the order is new ids first, then
        // modified ones.
        var result = newIds.Distinct().ToList();

        return result;
    }

    /// <summary>
    /// Collects the distinct values of each extra property and of Role across all users, removed
    /// ones included, using four separate queries; null can appear among the values.
    /// </summary>
    public static async Task<TurniketPropertiesDto> GetExtraPropertiesAndRolesList()
    {
        using var serviceScope = ServiceActivator.GetScope();

        // GetRequiredService throws when the context is not registered, instead of the null checks
        // used elsewhere.
        var dbContext = serviceScope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var extraProperty1List = await dbContext.Users
            .Select(u => u.ExtraProperty1)
            .Distinct()
            .ToArrayAsync();
        
        var extraProperty2List = await dbContext.Users
            .Select(u => u.ExtraProperty2)
            .Distinct()
            .ToArrayAsync();
        
        var extraProperty3List = await dbContext.Users
            .Select(u => u.ExtraProperty3)
            .Distinct()
            .ToArrayAsync();
        
        var roles = await dbContext.Users
            .Select(u => u.Role)
            .Distinct()
            .ToArrayAsync();

        return new TurniketPropertiesDto
        {
            ExtraProperty1 = extraProperty1List,
            ExtraProperty2 = extraProperty2List,
            ExtraProperty3 = extraProperty3List,
            Roles = roles
        };
    }

    /// <summary>
    /// Stores the selected property values and roles on the settings row, replacing whatever arrays
    /// were there before.
    /// </summary>
    public static async Task SaveTurniketProperties(TurniketPropertiesDto turniketPropertiesDto)
    {
        using var serviceScope = ServiceActivator.GetScope();

        var dbContext = serviceScope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        
        var currentSettings = await dbContext.AppSettings.FirstOrDefaultAsync();
        
        // With no settings row, this throws ArgumentNullException rather than creating one.
        ArgumentNullException.ThrowIfNull(currentSettings);
        
        currentSettings.OpenTurniketForExtraProperty1 = turniketPropertiesDto.ExtraProperty1;
        currentSettings.OpenTurniketForExtraProperty2 = turniketPropertiesDto.ExtraProperty2;
        currentSettings.OpenTurniketForExtraProperty3 = turniketPropertiesDto.ExtraProperty3;
        currentSettings.OpenTurniketForRoles = turniketPropertiesDto.Roles;
        
        await dbContext.SaveChangesAsync();
    }
}
