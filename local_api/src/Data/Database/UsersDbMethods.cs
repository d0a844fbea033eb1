/*
 * Static data-access helpers for users and their numbered photos. Most public methods open their
 * own service scope through ServiceActivator and resolve an ApplicationDbContext from it, so each
 * call works on a fresh context and saves its own changes. Users are never deleted as rows:
 * removal sets Status to Removed, clears Synchronized and deletes the photo rows. UpdateUser and
 * the removal methods clear Synchronized, GetNotSyncedUsers collects such users, and SetSyncStatus
 * sets the flag back for one id. FixEmptyIdTerminalUsers and InsertTestUsers build UserWithImages
 * objects from stored photos, then send them to the terminal or pass them to AddUser.
 */
using local_api.Models;
using local_api.Models.Database;
using local_api.Models.Dto;
using local_api.Models.Tablet;
using local_api.Service;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace local_api.Data.Database;
public static class UsersDbMethods
{
    /// <summary>
    /// Добавление пользователя
    /// </summary>
    public static async Task AddUser(UserWithImages userWithImages,ApplicationDbContext dbContext = null)
    {
        // The context lives only as long as this scope, which is disposed when the method returns;
        // the other public methods follow the same pattern.
        using var scope = ServiceActivator.GetScope();
        dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        // The user row is saved on its own before any photo is added, so a failure while saving
        // photos leaves the user stored without them.
        await dbContext.Users.AddAsync(userWithImages.User);
        await dbContext.SaveChangesAsync();
        foreach (var image in userWithImages.ImagesWithNumber)
        {
            var base64 = image.Image;

            // Each photo takes its CreatedAt from the user's ChangeTime and keeps the number it
            // came with.
            var userImage = new UserPhoto
            {
                UserId = userWithImages.User.Id,
                Image = base64,
                CreatedAt = userWithImages.User.ChangeTime,
                ImageNumber = image.Number
            };

            await dbContext.UserPhotos.AddAsync(userImage);
        }
        // All photos are written together in a second save.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Обновление пользователей
    /// </summary>
    public static async Task<bool> UpdateUser(UserWithImages userWithImages,ApplicationDbContext dbContext = null)
    {
        using var scope = ServiceActivator.GetScope();
        dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);

        // Returns false rather than throwing when no user has the given id, and nothing is written
        // in that case.
        var user = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == userWithImages.User.Id);
        if (user == null)
            return false;

        // Only these five fields are copied; Status, IdTerminal, LastPassTime and the extra
        // properties keep their stored values. Clearing Synchronized makes GetNotSyncedUsers
        // report the user again.
        user.ChangeTime = userWithImages.User.ChangeTime;
        user.Synchronized = false;
        user.Name       = userWithImages.User.Name;
        user.Sex        = userWithImages.User.Sex;
        user.Role       = userWithImages.User.Role;

        // A null image list counts as empty, which makes every stored photo a removal candidate
        // below. ToDictionary throws if two incoming images share a number.
        var incomingByNumber = (userWithImages.ImagesWithNumber ?? new List<UserImageWithNumber>())
            .ToDictionary(i => i.Number);

        var existingPhotos = await dbContext.UserPhotos
            .Where(p => p.UserId == user.Id)
            .ToListAsync();

        // Throws in the same way if two stored photos of this user share an ImageNumber.
        var existingByNumber = existingPhotos.ToDictionary(p => p.ImageNumber);

        // A stored photo is dropped when its number is absent from the request or the request
        // sends a blank image for it. Example: stored 1,2,3 with incoming 1 (data), 2 (blank), 4
        // (data) removes 2 and 3, overwrites 1 and adds 4.
        var toRemove = existingPhotos
            .Where(p => !incomingByNumber.ContainsKey(p.ImageNumber) 
                        || string.IsNullOrWhiteSpace(incomingByNumber[p.ImageNumber].Image))
            .ToList();

        if (toRemove.Count > 0)
        {
            dbContext.UserPhotos.RemoveRange(toRemove);
        }

        foreach (var (number, img) in incomingByNumber)
        {
            // Blank images were already treated as removals above, so they are neither updated nor
            // added here.
            if (string.IsNullOrWhiteSpace(img.Image))
                continue;

            if (existingByNumber.TryGetValue(number, out var photo))
            {
                photo.Image     = img.Image;
                // Unlike AddUser, photo timestamps here use the current UTC time, not the user's
                // ChangeTime.
                photo.CreatedAt = DateTime.UtcNow;
            }
            else
            {
                dbContext.UserPhotos.Add(new UserPhoto
                {
                    UserId     = user.Id,
                    ImageNumber = number,
                    Image      = img.Image,
                    CreatedAt  = DateTime.UtcNow
                });
            }
        }

        // A single save applies the field changes, removals, overwrites and inserts together.
        await dbContext.SaveChangesAsync();
        return true;
    }
    /// <summary>
    /// Удаление пользователя по ID
    /// </summary>
    private static async Task<bool> _MarkUserDeletedById(ApplicationDbContext dbContext,string userId)
    {
        
        // Soft delete: the user row stays but is marked Removed and unsynchronized with the
        // current UTC time, while its photo rows are deleted outright.
        var user = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == userId);
        if (user == null)
            return false;
        user.Status = UserStatus.Removed;
        user.Synchronized = false;
        user.ChangeTime = DateTime.UtcNow;
        var photoToDelete = await dbContext.UserPhotos
            .Where(p => p.UserId == user.Id)
            .ToListAsync();

        // The status change and the photo deletion go out in one save.
        dbContext.RemoveRange(photoToDelete);
        await dbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Удаление пользователя
    /// </summary>
    private static async Task<bool> _MarkUserDeleted(ApplicationDbContext dbContext,User user)
    {
        
        // Works like _MarkUserDeletedById, except that ChangeTime comes from the passed user
        // rather than the clock; only Id and ChangeTime of that object are read.
        var dbUser = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == user.Id);
        if (dbUser == null)
            return false;

        dbUser.Status = UserStatus.Removed;
        dbUser.Synchronized = false;
        dbUser.ChangeTime = user.ChangeTime;
        
        var photoToDelete = await dbContext.UserPhotos
            .Where(p => p.UserId == dbUser.Id)
            .ToListAsync();

        dbContext.RemoveRange(photoToDelete);
        await dbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Public-обертка для удаления по ID
    /// </summary>
    public static async Task<bool> RemoveUserById(string userId,ApplicationDbContext dbContext = null)
    {
        using var scope = ServiceActivator.GetScope();
        // GetRequiredService throws when no context is registered, whereas the other methods use
        // GetService followed by ThrowIfNull.
        dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        return await _MarkUserDeletedById(dbContext, userId);
    }
    /// <summary>
    /// Public-обертка для удаления по User
    /// </summary>
    public static async Task<bool> RemoveUser(User user,ApplicationDbContext dbContext = null)
    {
        using var scope = ServiceActivator.GetScope();
        dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        return await _MarkUserDeleted(dbContext, user);
    }
    /// <summary>
    /// Удалить нескольких пользователей
    /// </summary>
    public static async Task<bool> RemoveUsers(List<string> userIds)
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        // All ids share one context, and each mark saves on its own. When an id is not found, the
        // exception stops the loop, but users marked before it stay removed. An empty list returns
        // true without touching the database.
        foreach (var userId in userIds)
        {
            // A repeated id is marked a second time without error, because the lookup does not
            // check Status.
            if (await _MarkUserDeletedById(dbContext, userId))
                continue;
            throw new Exception("Error when marking user with id: "+ userId+" deleted");
        }

        return true;
    }
    /// <summary>
    /// Public обертка для получения фотографий пользователя 
    /// </summary>
    public static async Task<List<string>> GetUserPhotos(string userId)
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        var result = await _GetUserPhoto(dbContext, userId);
        return result;
    }
    /// <summary>
    /// Получить фотографии пользователя
    /// </summary>
    private static async Task<List<string>> _GetUserPhoto(ApplicationDbContext dbContext, string userId)
    { 
        // Returns only the image strings, without their numbers and with no ordering applied; an
        // unknown id gives an empty list.
        var result = await dbContext.UserPhotos
            .Where(p => p.UserId == userId)
            .Select(p => p.Image)
            .ToListAsync();
        return result;
    }
    public static async Task<List<UserImageWithNumber>> GetUserPhotosWithNumber(string userId)
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        // The query projects straight into UserImageWithNumber, so only image and number are read
        // and nothing is tracked.
        var result = await dbContext.UserPhotos
            .Where(ui => ui.UserId == userId)
            .Select(ui => new UserImageWithNumber
            {
                Image = ui.Image,
                Number = ui.ImageNumber,
            })
            .ToListAsync();
        return result;
    }

    /// <summary>
    /// Public-обертка для получения пользователя по ID
    /// </summary>
    public static async Task<User> GetUserById(string userId,ApplicationDbContext dbContext = null)
    {
        using var scope = ServiceActivator.GetScope();
        dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        // Loads the Photos navigation together with the user. The result is null when no id
        // matches; removed users are returned too, since Status is not filtered.
        var result = await dbContext.Users
            .Include(u => u.Photos)
            .FirstOrDefaultAsync(u => u.Id == userId);
        return result;
    }
    
    /// <summary>
    /// Public-обертка для получения Аноним Аноним Аноним
    /// </summary>
    public static async Task<User> GetAnonymUser()
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        // Matches the fixed full name and skips removed users. With several matches, which one
        // comes back is not defined because no order is given; null when there is none.
        var result = await dbContext.Users
            .Where(u=>u.Name == "Аноним Аноним Аноним" && u.Status != UserStatus.Removed)
            .FirstOrDefaultAsync();
        return result;
    }

    /// <summary>
    /// Обновить TabletId
    /// </summary>
    public static async Task UpdateTabletId(string userId, string tabletId)
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        var user = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == userId);
        // A missing user is an error here, unlike in SaveUserPassTime and SetSyncStatus.
        // Synchronized is left untouched.
        if (user == null) throw new ArgumentException("User not found");
        
        user.IdTerminal = tabletId;
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Получить список несинхронизированных пользователей
    /// </summary>
    public static async Task<List<User>> GetNotSyncedUsers()
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        // Removed users are included, since a soft delete also marks them unsynchronized.
        var result = await dbContext.Users.Where(u => u.Synchronized == false).ToListAsync();
        return result;
    }

    public static async Task SetSyncStatus(string userId)
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        var user = await dbContext.Users.Where(u=>u.Id==userId).FirstOrDefaultAsync();
        // Unknown ids are ignored silently.
        if (user != null)
        {
            user.Synchronized = true;
            await dbContext.SaveChangesAsync();
        }
    }
    
    public static async Task<List<string>> FixEmptyIdTerminalUsers()
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        // Both null and empty IdTerminal count as not registered on the terminal; removed users
        // are left out.
        var usersWithEmptyIdTerminal = await dbContext.Users.Where(u => string.IsNullOrEmpty(u.IdTerminal) && u.Status != UserStatus.Removed).ToListAsync();
        // Each user is registered on the terminal in turn and saved right after, so earlier
        // successes persist if a later call throws.
        foreach (var u in usersWithEmptyIdTerminal)
        {
            // GetUserPhotos opens its own scope. The photos are numbered from 1 in the order
            // returned, and Take(5) keeps at most the first five; for example, seven photos give
            // numbers 1 to 5.
            var photos = await GetUserPhotos(u.Id);
            var images = photos.Select((img, index) => new UserImageWithNumber
                {
                    Image = img,
                    Number = index+1
                })
                .Take(5)
                .ToList();
            var userWithImages = new UserWithImages
            {
                User = u,
                ImagesWithNumber = images
            };
            var responseStr = await TerminalDatabaseManipulation.CreateUserTerminalAsync(userWithImages);
            var response = JsonSerializer.Deserialize<TabletResponseModel>(responseStr);
            // Only a non-null response with status 0 supplies a PersonId; otherwise IdTerminal
            // stays empty and the user appears in the returned list.
            if (response!=null&&response.status==0)
            {
                u.IdTerminal = response.data.PersonId;
            }
            await dbContext.SaveChangesAsync();
        }
        // Queries again after the loop and returns the names of non-removed users still without an
        // IdTerminal, so an empty list means every one was registered.
        var resultFunc = await dbContext.Users.Where(u => string.IsNullOrEmpty(u.IdTerminal) && u.Status != UserStatus.Removed).Select(u=>u.Name).ToListAsync();
        return resultFunc;
    }
    
    public static async Task SaveUserPassTime(string userId)
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        var user = await dbContext.Users.FirstOrDefaultAsync(u=>u.Id==userId);
        // Unknown ids return without error, and Synchronized is left as it is.
        if (user == null)
            return;
        user.LastPassTime = DateTime.UtcNow;
        await dbContext.SaveChangesAsync();
    }
    /// <summary>
    /// Сгенерировать уникальный id для user
    /// </summary>
    public static async Task<string> GenerateUniqueUserIdAsync()
    {
        string id;
        string isExisting;
        do
        {
            // Draws GUIDs until DbWork.CheckIdAsync returns null or empty for one. The loop has no
            // retry limit.
            id = Guid.NewGuid().ToString();
            isExisting = await DbWork.CheckIdAsync(id);
        }
        while (!string.IsNullOrEmpty(isExisting));

        return id;
    }
    /// <summary>
    /// Создать User, основываясь на полученной fece модели
    /// </summary>
    public static User CreateUserFromFace(FaceModel face)
    {
        // Builds an untracked user without touching the database. A null Role becomes empty,
        // status is NotRemoved, ChangeTime is now, and Synchronized is false, so the user is
        // picked up for sync once saved.
        return new User
        {
            Id = face.UserId,
            Name = face.Name,
            Sex = face.Gender,
            IdTerminal = face.PersonId,
            Role = face.Role ?? string.Empty,
            Status = UserStatus.NotRemoved,
            ChangeTime = DateTime.UtcNow,
            LastPassTime = null,
            ExtraProperty1 = string.Empty,
            ExtraProperty2 = string.Empty,
            ExtraProperty3 = string.Empty,
            Synchronized = false
        };
    }
    public static async Task InsertTestUsers()
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        
        // Returns quietly when no context can be resolved, whereas other methods throw.
        if (dbContext == null)
        {
            return;
        }
        
        // Names already present, removed users included, are skipped, so repeated calls add each
        // test user at most once.
        var existingNames = await dbContext.Users
            .Where(u=>u.Name=="Градиент Тест Тест"||u.Name=="Градиент Тест2 Тест2")
            .Select(u=>u.Name)
            .ToListAsync();

        var testUsersInit = new[]
        {
            new { Name = "Градиент Тест Тест",   JsonFile = "single_face_request_user1.json" },
            new { Name = "Градиент Тест2 Тест2", JsonFile = "single_face_request_user2.json" }
        };

        foreach (var testUser in testUsersInit)
        {
            if (existingNames.Contains(testUser.Name))
                continue;
            // The path is relative, so it resolves against the process's current directory; the
            // first face in the JSON supplies the user.
            var path = Path.Combine("Scripts", testUser.JsonFile);
            
            var json = await File.ReadAllTextAsync(path);
            var tabletEvent = JsonSerializer.Deserialize<TabletEventModel>(json);
            var user = CreateUserFromFace(tabletEvent.faces[0]);
            // Photos are looked up under the new user's id, so only photos already stored under
            // that id are attached.
            var photos = await GetUserPhotos(user.Id);
            var images = photos.Select((img, index) => new UserImageWithNumber
                {
                    Image = img,
                    Number = index+1
                })
                .Take(5)
                .ToList();
            var userWithImages = new UserWithImages
            {
                User = user,
                ImagesWithNumber = images
            };
            // AddUser saves through its own scope and context.
            await AddUser(userWithImages);
        }

        await dbContext.SaveChangesAsync();
    }
    
    public static async Task FixUserPhotos(string userId)
    {
        using var scope = ServiceActivator.GetScope();
        var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
        ArgumentNullException.ThrowIfNull(dbContext);
        var oldUserPhotos = await dbContext.UserPhotos.Where(p => p.UserId == userId).ToListAsync();
        foreach (var item in oldUserPhotos)
        {
            // Only images starting with "data" are changed: the text before the first "/9j/" is
            // cut away. For example, "data:x,/9j/AB" has the marker at index 7 and becomes
            // "/9j/AB". An index of -1 (marker absent) or 0 leaves the image as it is.
            if (item.Image.StartsWith("data"))
            {
                var indexJpg = item.Image.IndexOf("/9j/",StringComparison.Ordinal);
                if (indexJpg > 0)
                    item.Image = item.Image.Substring(indexJpg, item.Image.Length-indexJpg);
            }
        }
        // One save writes all trimmed images; for a user with no photos nothing changes.
        await dbContext.SaveChangesAsync();
    }
}
