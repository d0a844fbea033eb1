/*
 * Drives the user endpoints over HTTP and checks the database and TerminalStandin.Persons after
 * each call. It covers creating users from a multipart form, adding and numbering photos, updating
 * and deleting, listing with paging and search, registering unidentified faces and re-registering
 * users the terminal lacks. TerminalStandin.Persons is keyed by the terminal id stored in
 * User.IdTerminal, so most asserts read the user back and look the person up by that id. Tests
 * that need the terminal off switch EnableTerminal in the database and switch it back on in
 * finally, because all tests share one app.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using local_api.Models;
using local_api.Models.Database;
using Microsoft.EntityFrameworkCore;
using Standins;

namespace local_api.Tests;

/// <summary>
/// Users, photos, unidentified faces and the face terminal (job E).
/// </summary>
[Collection("app")]
public class UserTests
{
    /// <summary>
    /// The base64 photo sent as the face image. Stored images are compared against this exact text.
    /// </summary>
    private const string Photo = "/9j/4AAQSkZJRg==";

    private static async Task SetTerminalAsync(bool enabled)
    {
        await using var db = AppFixture.NewDbContext();
        // Writes EnableTerminal straight into the settings rows with ExecuteUpdateAsync, without
        // going through SaveSettings.
        await db.AppSettings.ExecuteUpdateAsync(s => s.SetProperty(x => x.EnableTerminal, enabled));
    }

    private static async Task<User> CreateUserAsync(HttpClient client, string name, string role = "МАТРОС")
    {
        // CreateNewUser takes the user as JSON in the userInfo part and the photo file in the
        // userImage part.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(new { Name = name, Gender = "male", Role = role })), "userInfo" },
            { new ByteArrayContent(Convert.FromBase64String(Photo)), "userImage", "face.jpg" }
        };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/User/CreateNewUser", form)).StatusCode);
        await using var db = AppFixture.NewDbContext();
        // The user is found by name, so each test needs a name that no other test uses.
        return await db.Users.Include(u => u.Photos).SingleAsync(u => u.Name == name);
    }

    private static async Task<User> ReadUserAsync(string id)
    {
        await using var db = AppFixture.NewDbContext();
        // Photos are included so the tests can count and compare them.
        return await db.Users.Include(u => u.Photos).SingleAsync(u => u.Id == id);
    }

    [Fact]
    public async Task UserIsCreatedUpdatedGivenPhotosAndDeletedOnTheTerminalToo()
    {
        using var admin = await AppFixture.LoginAsync();
        var user = await CreateUserAsync(admin, "Терминалов Иван Иванович");
        Assert.Equal(Photo, Assert.Single(user.Photos!).Image);
        // With the terminal on, creating a user registers a person under User.IdTerminal, with the
        // user's Id as PersonId.
        Assert.Equal(user.Id, TerminalStandin.Persons[user.IdTerminal].PersonId);

        var added = await admin.PostAsJsonAsync("/api/User/AddPhotosToUser", new
        {
            UserId = user.Id,
            Photos = new[] { new UserImageWithNumber { Image = Photo, Number = 1 }, new UserImageWithNumber { Image = Photo + "2", Number = 2 } }
        });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        var withPhotos = await ReadUserAsync(user.Id);
        Assert.Equal(2, withPhotos.Photos!.Count);
        // Adding photos registers the person again: the new terminal id holds both images and the
        // old id is gone.
        Assert.Equal(2, TerminalStandin.Persons[withPhotos.IdTerminal].Images);
        Assert.False(TerminalStandin.Persons.ContainsKey(user.IdTerminal));

        var updated = await admin.PostAsJsonAsync("/api/User/UpdateUser", new
        {
            UserId = user.Id, Name = "Терминалов Иван Петрович", Gender = "male", Role = "БОЦМАН",
            Photos = new[] { new { Image = Photo, Number = 1 } }
        });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var renamed = await ReadUserAsync(user.Id);
        Assert.Equal("Терминалов Иван Петрович", TerminalStandin.Persons[renamed.IdTerminal].Name);
        Assert.Equal("БОЦМАН", renamed.Role);

        // DeleteUser takes the id in the query string. The user row stays, with Status Removed and
        // no photos.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/User/DeleteUser?userId={user.Id}", null)).StatusCode);
        var removed = await ReadUserAsync(user.Id);
        Assert.Equal(UserStatus.Removed, removed.Status);
        Assert.Empty(removed.Photos!);
        Assert.False(TerminalStandin.Persons.ContainsKey(renamed.IdTerminal));
    }

    [Fact]
    public async Task TerminalRefusalIsAnsweredAsTheCodeAnswersIt()
    {
        using var admin = await AppFixture.LoginAsync();
        var user = await CreateUserAsync(admin, "Отказов Олег Олегович");
        // Removing the person from the terminal's records makes the terminal refuse the delete.
        // The API answers 400 and leaves the user NotRemoved.
        TerminalStandin.Persons.TryRemove(user.IdTerminal, out _);

        var delete = await admin.PostAsync($"/api/User/DeleteUser?userId={user.Id}", null);
        Assert.Equal(HttpStatusCode.BadRequest, delete.StatusCode);
        Assert.Equal(UserStatus.NotRemoved, (await ReadUserAsync(user.Id)).Status);

        // The terminal deletes the person, then refuses it again without a photo.
        var held = await CreateUserAsync(admin, "Отказов Пётр Олегович");
        // An update with no photos deletes the terminal person and clears IdTerminal to an empty
        // string, yet the answer is still 400.
        var update = await admin.PostAsJsonAsync("/api/User/UpdateUser", new
        {
            UserId = held.Id, Name = held.Name, Gender = "male", Role = "МАТРОС", Photos = Array.Empty<object>()
        });
        Assert.Equal(HttpStatusCode.BadRequest, update.StatusCode);
        Assert.False(TerminalStandin.Persons.ContainsKey(held.IdTerminal));
        Assert.Equal("", (await ReadUserAsync(held.Id)).IdTerminal);

        // Registering an unidentified face with no images is refused, and no user row is written.
        var register = await admin.PostAsJsonAsync("/api/User/RegisterAnonymUser", new
        {
            User = new { Name = "Безфотов Борис Борисович", Gender = "male", Role = "МАТРОС" }, Images = Array.Empty<string>()
        });
        Assert.Equal(HttpStatusCode.BadRequest, register.StatusCode);

        await using var db = AppFixture.NewDbContext();
        Assert.False(await db.Users.AnyAsync(u => u.Name == "Безфотов Борис Борисович"));
    }

    [Fact]
    public async Task UserIsCreatedWithoutAPhoto()
    {
        using var admin = await AppFixture.LoginAsync();
        using var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(new { Name = "Безликов Борис Борисович", Gender = "male", Role = "МАТРОС" })), "userInfo" }
        };
        // The photo part is optional: a form with only userInfo still creates the user.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/User/CreateNewUser", form)).StatusCode);
        await using var db = AppFixture.NewDbContext();
        Assert.True(await db.Users.AnyAsync(u => u.Name == "Безликов Борис Борисович"));
    }

    [Fact]
    public async Task UpdateNumbersPhotosAndABlankPhotoClearsItsSlot()
    {
        using var admin = await AppFixture.LoginAsync();
        await SetTerminalAsync(false);
        try
        {
            var user = await CreateUserAsync(admin, "Фотов Фёдор Фёдорович");
            // With the terminal off, IdTerminal stays empty.
            Assert.Equal("", user.IdTerminal);
            (await admin.PostAsJsonAsync("/api/User/AddPhotosToUser", new
            {
                UserId = user.Id, Photos = new[] { new { Image = Photo, Number = 1 }, new { Image = "AAAA", Number = 2 } }
            })).EnsureSuccessStatusCode();

            // Photos are placed by Number. Slot 1 is replaced, the blank image clears slot 2 and
            // slot 3 is added, which leaves (1, BBBB) and (3, CCCC).
            var updated = await admin.PostAsJsonAsync("/api/User/UpdateUser", new
            {
                UserId = user.Id, Name = user.Name, Gender = "male", Role = "МАТРОС",
                Photos = new[] { new { Image = "BBBB", Number = 1 }, new { Image = "", Number = 2 }, new { Image = "CCCC", Number = 3 } }
            });
            Assert.Equal(HttpStatusCode.OK, updated.StatusCode);

            var photos = (await ReadUserAsync(user.Id)).Photos!.OrderBy(p => p.ImageNumber).Select(p => (p.ImageNumber, p.Image));
            Assert.Equal([(1, "BBBB"), (3, "CCCC")], photos);

            // Six photos in one request are refused, and so is an unknown user id.
            var tooMany = await admin.PostAsJsonAsync("/api/User/AddPhotosToUser", new
            {
                UserId = user.Id, Photos = Enumerable.Range(1, 6).Select(n => new { Image = Photo, Number = n })
            });
            Assert.Equal(HttpStatusCode.BadRequest, tooMany.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/User/AddPhotosToUser", new { UserId = "nobody", Photos = Array.Empty<object>() })).StatusCode);
        }
        finally
        {
            await SetTerminalAsync(true);
        }
    }

    [Fact]
    public async Task UsersAreListedWithPagingAndSearchAndTheirPhoto()
    {
        using var operatorClient = await AppFixture.LoginAsync("operator", "Operator123!");
        var first = await CreateUserAsync(operatorClient, "Списков Первый Поисковый", "КОК-ПОИСК");
        await CreateUserAsync(operatorClient, "Списков Второй Поисковый", "КОК-ПОИСК");

        // The search matches the role written in another case. With pageSize 1, page 2 holds the
        // second of the two matches, and totalUsers counts both.
        var page = await operatorClient.GetFromJsonAsync<JsonElement>("/api/User/GetUsers?pageNumber=2&pageSize=1&search=кок-поиск");
        Assert.Equal(2, page.GetProperty("totalUsers").GetInt32());
        Assert.Equal("Списков Второй Поисковый", Assert.Single(page.GetProperty("users").EnumerateArray()).GetProperty("name").GetString());
        // Searching for part of the name also matches, and finds only the first user.
        var byName = await operatorClient.GetFromJsonAsync<JsonElement>("/api/User/GetUsers?search=первый поисковый");
        Assert.Equal(first.Id, Assert.Single(byName.GetProperty("users").EnumerateArray()).GetProperty("id").GetString());
        // pageNumber 0 is a bad request, so pages start at 1.
        Assert.Equal(HttpStatusCode.BadRequest, (await operatorClient.GetAsync("/api/User/GetUsers?pageNumber=0")).StatusCode);

        // The image comes back as a data URL: the jpeg data prefix followed by the stored base64.
        Assert.Equal("data:image/jpeg;base64," + Photo, await operatorClient.GetStringAsync($"/api/User/GetImageForUser?id={first.Id}"));
        Assert.Contains("КАПИТАН", await operatorClient.GetFromJsonAsync<string[]>("/api/User/GetRoles"));
        // Operator may create and list users, but DeleteUser is Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsync($"/api/User/DeleteUser?userId={first.Id}", null)).StatusCode);
    }

    [Fact]
    public async Task UnidentifiedFaceIsListedAndRegisteredAsAUser()
    {
        // A cycle posted with a face that has an empty name and user id leaves an unidentified
        // face to list.
        await AppFixture.PostCycleAsync(true, 0, new Models.Tablet.FaceModel { Name = "", UserId = "", Image = "data:image/jpeg;base64,UNID" });
        using var admin = await AppFixture.LoginAsync();
        var faces = await admin.GetFromJsonAsync<JsonElement[]>("/api/User/GetAnonymUsers");
        var face = faces!.First();
        // urlFoto is relative and has no api prefix, so the next line rewrites it before fetching.
        Assert.Equal($"User/GetImageForAnonym?id={face.GetProperty("id").GetInt32()}", face.GetProperty("urlFoto").GetString());
        // The image comes back exactly as it was posted, data prefix included.
        Assert.Equal("data:image/jpeg;base64,UNID", await admin.GetStringAsync("/" + face.GetProperty("urlFoto").GetString()!.Replace("User/", "api/User/")));

        // Images carries the base64 text without the data prefix. It becomes the user's only
        // photo, and the person is registered on the terminal.
        var register = await admin.PostAsJsonAsync("/api/User/RegisterAnonymUser", new
        {
            User = new { Name = "Найденов Нил Нилович", Gender = "male", Role = "МАТРОС" }, Images = new[] { "UNID" }
        });
        Assert.Equal(HttpStatusCode.OK, register.StatusCode);
        await using var db = AppFixture.NewDbContext();
        var user = await db.Users.Include(u => u.Photos).SingleAsync(u => u.Name == "Найденов Нил Нилович");
        Assert.Equal("UNID", Assert.Single(user.Photos!).Image);
        Assert.Equal(user.Id, TerminalStandin.Persons[user.IdTerminal].PersonId);
    }

    [Fact]
    public async Task DeleteUsersRemovesTheListOrEveryUserWhenNoneIsGiven()
    {
        using var admin = await AppFixture.LoginAsync();
        var first = await CreateUserAsync(admin, "Удалов Первый Списком");
        var second = await CreateUserAsync(admin, "Удалов Второй Списком");
        (await admin.PostAsJsonAsync("/api/User/DeleteUsers", new { UserIds = new[] { first.Id, second.Id } })).EnsureSuccessStatusCode();
        // Deleting a list marks each listed user Removed and deletes each one from the terminal.
        Assert.Equal(UserStatus.Removed, (await ReadUserAsync(second.Id)).Status);
        Assert.False(TerminalStandin.Persons.ContainsKey(first.IdTerminal) || TerminalStandin.Persons.ContainsKey(second.IdTerminal));

        await SetTerminalAsync(false);
        try
        {
            var third = await CreateUserAsync(admin, "Удалов Третий Всеми");
            // An empty UserIds list removes every user not yet removed, including users that other
            // tests created.
            var all = await admin.PostAsJsonAsync("/api/User/DeleteUsers", new { UserIds = Array.Empty<string>() });
            // The response body is passed as the failure message so a failed call shows its
            // reason.
            Assert.True(all.IsSuccessStatusCode, await all.Content.ReadAsStringAsync());
            await using var db = AppFixture.NewDbContext();
            Assert.False(await db.Users.AnyAsync(u => u.Status != UserStatus.Removed));
            Assert.Equal(UserStatus.Removed, (await ReadUserAsync(third.Id)).Status);
        }
        finally
        {
            await SetTerminalAsync(true);
        }
    }

    [Fact]
    public async Task UsersMissingOnTheTerminalAreRegisteredThere()
    {
        // The users are created with the terminal off, so neither one gets a terminal id.
        await SetTerminalAsync(false);
        User withPhoto, removed;
        using var admin = await AppFixture.LoginAsync();
        try
        {
            withPhoto = await CreateUserAsync(admin, "Дорегистров Дмитрий Дмитриевич");
            removed = await CreateUserAsync(admin, "Дорегистров Удалённый Дмитриевич");
            (await admin.PostAsync($"/api/User/DeleteUser?userId={removed.Id}", null)).EnsureSuccessStatusCode();
        }
        finally
        {
            await SetTerminalAsync(true);
        }
        // This user is written straight to the database and has no photo.
        var withoutPhoto = await AppFixture.AddUserAsync("terminal-no-photo");

        // Returns the names of users that are still missing from the terminal after the call.
        var stillMissing = await admin.GetFromJsonAsync<string[]>("/api/User/FixEmptyIdTerminalUsers");

        // The user without a photo stays on the list. The user with a photo gets registered. The
        // removed user is neither listed nor registered.
        Assert.Contains(withoutPhoto.Name, stillMissing!);
        Assert.DoesNotContain(withPhoto.Name, stillMissing!);
        Assert.DoesNotContain(removed.Name, stillMissing!);
        Assert.DoesNotContain(TerminalStandin.Persons.Values, p => p.PersonId == removed.Id);
        var registered = await ReadUserAsync(withPhoto.Id);
        Assert.Equal(withPhoto.Id, TerminalStandin.Persons[registered.IdTerminal].PersonId);
    }
}
