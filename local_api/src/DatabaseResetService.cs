/*
 * Rebuilds the application's PostgreSQL tables in place without losing their rows. It first turns
 * NULLs in AppSettings columns into empty strings or FALSE, then reads the settings, events, users
 * and four optional tables into memory without tracking. Next it drops those tables together with
 * the migrations history, reapplies migrations, writes the saved rows back and moves each identity
 * sequence past the restored ids. Every step goes through the one injected context, so the order
 * is fixed: read before dropping, migrate before inserting, save before touching sequences.
 * Failures of single SQL commands and of the optional reads are caught, so one missing table or
 * column does not stop the reset.
 */
using local_api.Data.Database;
using local_api.Models.Database;
using Microsoft.EntityFrameworkCore;
using Serilog;

public class DatabaseResetService
{
    /// <summary>
    /// The only state: every read, drop, migration and insert below goes through this context and
    /// its change tracker.
    /// </summary>
    private readonly ApplicationDbContext _dbContext;

    public DatabaseResetService(ApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Drops the application tables and recreates them based on the current schema,
    /// then restores the data that was read before the tables were dropped.
    /// </summary>
    public async Task ResetDatabaseAsync()
    {
        // Each statement replaces NULL with an empty string or FALSE in one AppSettings column, so
        // the settings rows loaded afterwards carry those values and are written back with them
        // into the recreated table.
        var sqlCommands = new List<string>
        {
            "UPDATE \"public\".\"AppSettings\" SET \"AlcotesterAddress\" = '' WHERE \"AlcotesterAddress\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"TabletAddress\" = '' WHERE \"TabletAddress\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"TelegramAddress\" = '' WHERE \"TelegramAddress\" IS NULL;",

            "UPDATE \"public\".\"AppSettings\" SET \"SmtpServerAddress\" = '' WHERE \"SmtpServerAddress\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"SmtpServerSendTo\" = '' WHERE \"SmtpServerSendTo\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"SmtpServerUser\" = '' WHERE \"SmtpServerUser\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"SmtpServerPass\" = '' WHERE \"SmtpServerPass\" IS NULL;",

            "UPDATE \"public\".\"AppSettings\" SET \"SyncServerAddress\" = '' WHERE \"SyncServerAddress\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"HostName\" = '' WHERE \"HostName\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"AliasName\" = '' WHERE \"AliasName\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"MinioAddress\" = '' WHERE \"MinioAddress\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"DatePoverka\" = '' WHERE \"DatePoverka\" IS NULL;",

            "UPDATE \"public\".\"AppSettings\" SET \"EnableTurniket\" = FALSE WHERE \"EnableTurniket\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"SyncNoneCompleted\" = FALSE WHERE \"SyncNoneCompleted\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"IsSendTcpNotification\" = FALSE WHERE \"IsSendTcpNotification\" IS NULL;",
            "UPDATE \"public\".\"AppSettings\" SET \"ALcotesterNumber\" = FALSE WHERE \"ALcotesterNumber\" IS NULL;"
        };

        // Each command runs on its own; if one throws, for instance because the column does not
        // exist, a warning is logged and the loop goes on to the next command.
        foreach (var sql in sqlCommands)
        {
            try
            {
                await _dbContext.Database.ExecuteSqlRawAsync(sql);
            }
            catch (Exception)
            {
                Log.Logger.Warning("Command {sql} failed", sql);
            }
        }
        // AsNoTracking keeps these rows out of the change tracker, so the same objects can later
        // be added as new entities with their original keys.
        var appSettings = await _dbContext.AppSettings.AsNoTracking().ToListAsync();

        var historyEvents = await _dbContext.HistoryEvents.AsNoTracking().ToListAsync();

        var users = await _dbContext.Users.AsNoTracking().ToListAsync();

        // If the query throws, for instance because the table does not exist, the list stays
        // empty, and an empty list means nothing of that kind is restored below; the same holds
        // for the next three reads.
        List<HistoryVideo> historyVideos = new();
        try
        {
            historyVideos = await _dbContext.HistoryVideos.AsNoTracking().ToListAsync();
        }
        catch { }

        List<UserThatTriedToSpoof> usersThatTriedToSpoof = new();
        try
        {
            usersThatTriedToSpoof = await _dbContext.UsersThatTriedToSpoof.AsNoTracking().ToListAsync();
        }
        catch { }

        List<UserPhoto> userPhotos = new();
        try
        {
            userPhotos = await _dbContext.UserPhotos.AsNoTracking().ToListAsync();
        }
        catch { }

        List<Roles> roles = new();
        try
        {
            roles = await _dbContext.Roles.AsNoTracking().ToListAsync();
        }
        catch { }


        // IF EXISTS lets an already missing table pass without error, and CASCADE also drops
        // objects that depend on each table, such as foreign keys from other tables.
        sqlCommands = new List<string>
        {
            "DROP TABLE IF EXISTS \"public\".\"UsersThatTriedToSpoof\" CASCADE;",
            "DROP TABLE IF EXISTS \"public\".\"AppSettings\" CASCADE;",

            "DROP TABLE IF EXISTS \"public\".\"HistoryVideos\" CASCADE;",

            "DROP TABLE IF EXISTS \"public\".\"HistoryEvents\" CASCADE;",

            "DROP TABLE IF EXISTS \"public\".\"Users\" CASCADE;",
            "DROP TABLE IF EXISTS \"public\".\"UnIdentifiedUser\" CASCADE;",
            "DROP TABLE IF EXISTS \"public\".\"UserPhotos\" CASCADE;",
            "DROP TABLE IF EXISTS \"public\".\"Roles\" CASCADE;",

            // Without its history the migrations see nothing applied and create every table again.
            "DROP TABLE IF EXISTS \"public\".\"__EFMigrationsHistory\" CASCADE;"
        };

        foreach (var sql in sqlCommands)
        {
            try
            {
                await _dbContext.Database.ExecuteSqlRawAsync(sql);
            }
            catch (Exception)
            {
                Log.Logger.Warning("Command {sql} failed", sql);
            }
        }

        // Writes anything the context was already tracking before the schema is rebuilt; the
        // untracked reads above add nothing here.
        await _dbContext.SaveChangesAsync();
        await _dbContext.Database.MigrateAsync();
        await _dbContext.Database.EnsureCreatedAsync();

        // Queues for deletion any settings rows the migrations just created, so after the save
        // only the saved settings remain; nothing reaches the database until the SaveChangesAsync
        // below.
        var res = await _dbContext.AppSettings.AsNoTracking().ToListAsync();
        try { _dbContext.AppSettings.RemoveRange(res); } catch (Exception ex) { Console.WriteLine(ex.Message); }

        // Unlike the other tables, the settings are added without an Any check, so an empty list
        // simply adds nothing.
        try { _dbContext.AppSettings.AddRange(appSettings); } catch (Exception ex) { Console.WriteLine(ex.Message); }

        // AddRange only marks rows as Added; the catches here see only errors raised while
        // attaching, and database errors surface at the unwrapped SaveChangesAsync below.
        try { if (users.Any()) { _dbContext.Users.AddRange(users); } } catch (Exception ex) { Console.WriteLine(ex.Message); }

        try
        {
            if (historyEvents.Any())
            {
                _dbContext.HistoryEvents.AddRange(historyEvents);
            }
        }
        catch (Exception ex) { Console.WriteLine(ex.Message); }

        try
        {
            if (historyVideos.Any())
            {
                _dbContext.HistoryVideos.AddRange(historyVideos);
            }
        }
        catch (Exception ex) { Console.WriteLine(ex.Message); }

        try
        {
            if (usersThatTriedToSpoof.Any())
            {
                _dbContext.UsersThatTriedToSpoof.AddRange(usersThatTriedToSpoof);
            }
        }
        catch (Exception ex) { Console.WriteLine(ex.Message); }

        try { if (userPhotos.Any()) { _dbContext.UserPhotos.AddRange(userPhotos); } } catch (Exception ex) { Console.WriteLine(ex.Message); }

        // Seed roles written by migrations give way to the saved ones, as the settings rows do.
        try { if (roles.Any()) { _dbContext.Roles.RemoveRange(await _dbContext.Roles.AsNoTracking().ToListAsync()); _dbContext.Roles.AddRange(roles); } } catch (Exception ex) { Console.WriteLine(ex.Message); }

        // One save writes all deletions and inserts; an exception from it propagates to the
        // caller.
        await _dbContext.SaveChangesAsync();

        // The restored rows keep their ids, so each identity goes on after the highest of them
        // and new rows do not collide with them.
        sqlCommands = new List<string>
        {
            "SELECT setval(pg_get_serial_sequence('\"public\".\"AppSettings\"', 'Id'), MAX(\"Id\")) FROM \"public\".\"AppSettings\";",
            "SELECT setval(pg_get_serial_sequence('\"public\".\"HistoryEvents\"', 'Id'), MAX(\"Id\")) FROM \"public\".\"HistoryEvents\";",
            "SELECT setval(pg_get_serial_sequence('\"public\".\"HistoryVideos\"', 'Id'), MAX(\"Id\")) FROM \"public\".\"HistoryVideos\";",
            "SELECT setval(pg_get_serial_sequence('\"public\".\"UsersThatTriedToSpoof\"', 'Id'), MAX(\"Id\")) FROM \"public\".\"UsersThatTriedToSpoof\";",
            "SELECT setval(pg_get_serial_sequence('\"public\".\"UserPhotos\"', 'Id'), MAX(\"Id\")) FROM \"public\".\"UserPhotos\";",
            "SELECT setval(pg_get_serial_sequence('\"public\".\"Roles\"', 'Id'), MAX(\"Id\")) FROM \"public\".\"Roles\";"
        };

        // Unlike the earlier loops, these statements are not caught, so a failing sequence update
        // ends the reset with an exception. For restored ids 1, 7 and 250, MAX is 250, setval sets
        // the sequence to 250 and the next inserted row gets 251.
        foreach (var sql in sqlCommands)
        {
            await _dbContext.Database.ExecuteSqlRawAsync(sql);
        }
    }
}
