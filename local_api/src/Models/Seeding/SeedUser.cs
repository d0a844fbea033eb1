/*
 * Runs once per call in its own service scope. It first ensures the Identity database exists, then
 * creates any missing roles, then adds any configured users who are missing. Each step checks
 * before it writes, so repeated runs leave existing roles and users untouched.
 */
using local_api.Data.Database;
using local_api.Service;

namespace local_api.Models.Seeding;

/// <summary>
/// Creates the Identity database, the roles the controllers authorize and the users listed in the
/// configuration section "SeedUsers" that are missing.
/// </summary>
public static class SeedUser
{
    /// <summary>
    /// Roles are created before any user, so AddToRoleAsync below can find them when a seed entry
    /// names one of these two.
    /// </summary>
    private static readonly string[] RoleNames = ["Admin", "Operator"];

    public static async Task Initialize(ILogger logger)
    {
        using var scope = ServiceActivator.GetScope();
        var provider = scope.ServiceProvider;
        // Creates the Identity schema directly, without migrations, and does nothing when the
        // database already exists.
        await provider.GetRequiredService<AuthDbContext>().Database.EnsureCreatedAsync();

        var roleManager = provider.GetRequiredService<RoleManager<IdentityRole>>();
        foreach (var role in RoleNames)
        {
            if (!await roleManager.RoleExistsAsync(role))
                await roleManager.CreateAsync(new IdentityRole(role));
        }

        var userManager = provider.GetRequiredService<UserManager<IdentityUser>>();
        foreach (var seed in provider.GetRequiredService<IConfiguration>().GetSection("SeedUsers").GetChildren())
        {
            var userName = seed["UserName"];
            // A seed entry with no UserName is skipped, and an existing user is also skipped, so
            // its password and roles are not updated from the configuration.
            if (string.IsNullOrEmpty(userName) || await userManager.FindByNameAsync(userName) is not null)
                continue;

            var user = new IdentityUser(userName);
            // The role is assigned only after the user is created. If the assignment then fails,
            // the user remains without it, and later runs skip that user because the name now
            // exists.
            var result = await userManager.CreateAsync(user, seed["Password"]!);
            if (result.Succeeded)
                result = await userManager.AddToRoleAsync(user, seed["Role"]!);
            if (!result.Succeeded)
                logger.LogError("SeedUser: {UserName} not seeded: {Errors}", userName, string.Join("; ", result.Errors.Select(e => e.Description)));
        }
    }
}
