/*
 * An Entity Framework Core context that exposes the application's tables: users and their photos
 * and roles, history events and videos, spoof attempts, unidentified users and app settings.
 * OnModelCreating sets up three relationships so that deleting a parent row also removes its
 * dependent rows. It also seeds one default settings row and a fixed list of 29 roles. Because the
 * seed data is declared with HasData, it reaches the database through migrations, and changing any
 * seeded value produces a new migration.
 */
using local_api.Models.Database;
using Microsoft.EntityFrameworkCore;

namespace local_api.Data.Database
{
    public class ApplicationDbContext : DbContext
    {
        /// <summary>
        /// The options come from whoever builds the context, usually dependency injection, and
        /// carry the provider and connection string.
        /// </summary>
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options) { }
        /// <summary>
        /// EF Core assigns every DbSet property when the context is constructed, so the null!
        /// initializer only silences nullable warnings.
        /// </summary>
        public DbSet<User> Users { get; set; } = null!;
        public DbSet<HistoryEvent> HistoryEvents { get; set; } = null!;
        public DbSet<UnIdentifiedUser> UnIdentifiedUser { get; set; } = null!;
        public DbSet<Settings> AppSettings { get; set; } = null!;
        public DbSet<HistoryVideo> HistoryVideos { get; set; } = null!;
        public DbSet<UserThatTriedToSpoof> UsersThatTriedToSpoof { get; set; } = null!;
        public DbSet<UserPhoto> UserPhotos { get; set; } = null!;
        public DbSet<Roles> Roles { get; set; } = null!;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Calling the base first keeps EF's default conventions before the explicit rules
            // below are added.
            base.OnModelCreating(modelBuilder);

            // Each video points to one history event through HistoryEventId. Because WithMany()
            // takes no navigation, HistoryEvent has no video collection. Deleting an event deletes
            // its videos.
            modelBuilder.Entity<HistoryVideo>()
                .HasOne(x => x.HistoryEvent)
                .WithMany()
                .HasForeignKey(x => x.HistoryEventId)
                .OnDelete(DeleteBehavior.Cascade);

            // No foreign key is named here, so EF finds it by convention on HistoryEvent. Deleting
            // a user deletes the user's events, and through the rule above, those events' videos
            // too.
            modelBuilder.Entity<User>()
                .HasMany(x => x.HistoryEvents)
                .WithOne(x => x.User)
                .OnDelete(DeleteBehavior.Cascade);

            // A spoof-attempt record keeps UserId and is removed together with its user. The user
            // has no collection navigation back to these records.
            modelBuilder.Entity<UserThatTriedToSpoof>()
                .HasOne(x => x.User)
                .WithMany()
                .HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<Settings>(b =>
            {
                // Runtime inserts get a generated Id, but HasData below still has to give an
                // explicit key (Id = 1) for the seed row.
                b.Property(s => s.Id).ValueGeneratedOnAdd();
                // The database fills ChangeTimeUtc with its own CURRENT_TIMESTAMP when an insert
                // leaves the column out.
                b.Property(s => s.ChangeTimeUtc)
                          .HasDefaultValueSql("CURRENT_TIMESTAMP");
                // The seed values must be constants, such as the fixed UTC times below rather than
                // DateTime.Now, or every new migration would see changed data. Only temperature
                // and alcohol checks start enabled. The turnstile lists start as empty arrays, not
                // null.
                b.HasData(new Settings
                {
                    Id = 1,
                    AlcotesterAddress = "http://192.168.1.105:80/cmd",
                    TabletAddress = "http://192.168.1.102:80",
                    EnableTemperature = true,
                    EnableAlcohol = true,
                    TimeOut = 10000,
                    EnableTelegram = false,
                    TelegramAddress = "",
                    EnableSmtp = false,
                    SmtpServerAddress = "",
                    SmtpServerSendTo = "",
                    SmtpServerUser = "",
                    SmtpServerPass = "",
                    SmtpServerPort = 587,
                    EnableSync = false,
                    SyncInterval = 60000,
                    SyncGetTime = DateTime.SpecifyKind(new DateTime(2000, 1, 1,0,0,0), DateTimeKind.Utc),
                    SyncSendTime = DateTime.SpecifyKind(new DateTime(2000, 1, 1, 0, 0, 0), DateTimeKind.Utc),
                    UserTimeout = 0,
                    HostName = "PlaceholderName",
                    SyncServerAddress = "http://localhost:8080",
                    EnableTurniket = false,
                    SyncNoneCompleted = false,
                    DatePoverka = "",
                    AlcotesterNumber = "",
                    AlcoMaxValueToOpenTurniket = 0,
                    OpenTurniketForExtraProperty1 = Array.Empty<string>(),
                    OpenTurniketForExtraProperty2 = Array.Empty<string>(),
                    OpenTurniketForExtraProperty3 = Array.Empty<string>(),
                    OpenTurniketForRoles = Array.Empty<string>(),
                });
            });

            // Maps Roles to a table named "Roles" with a required Name and a generated Id key.
            modelBuilder.Entity<Roles>(b =>
            {
                b.Property(r => r.Id).ValueGeneratedOnAdd();
                b.Property(r => r.Name).IsRequired();
                b.HasKey(r => r.Id);
                b.ToTable("Roles");
            });

            // Seeds 29 roles with explicit Ids 1 to 29. Editing a name here updates that row in
            // the next migration, and removing an entry deletes that row.
            modelBuilder.Entity<Roles>().HasData(
                new Roles { Id = 1, Name = "КАПИТАН" },
                new Roles { Id = 2, Name = "СТАРШИЙ ПОМОЩНИК КАПИТАНА" },
                new Roles { Id = 3, Name = "2 ПОМОЩНИК КАПИТАНА" },
                new Roles { Id = 4, Name = "3 ПОМОЩНИК КАПИТАНА" },
                new Roles { Id = 5, Name = "СТАРШИЙ МЕХАНИК" },
                new Roles { Id = 6, Name = "2 МЕХАНИК" },
                new Roles { Id = 7, Name = "3 МЕХАНИК" },
                new Roles { Id = 8, Name = "4 МЕХАНИК" },
                new Roles { Id = 9, Name = "СТАРШИЙ ЭЛЕКТРОМЕХАНИК" },
                new Roles { Id = 10, Name = "2-Й ЭЛЕКТРОМЕХАНИК" },
                new Roles { Id = 11, Name = "3-Й ЭЛЕКТРОМЕХАНИК" },
                new Roles { Id = 12, Name = "БОЦМАН" },
                new Roles { Id = 13, Name = "СТАРШИЙ МАТРОС" },
                new Roles { Id = 14, Name = "МАТРОС 1 КЛАССА" },
                new Roles { Id = 15, Name = "СТАРШИЙ МОТОРИСТ-ГЭС" },
                new Roles { Id = 16, Name = "МОТОРИСТ 1 КЛАССА-ТОКАРЬ-КЛАДОВЩИК" },
                new Roles { Id = 17, Name = "МОТОРИСТ 1 КЛАССА-МАТРОС 1 КЛАССА" },
                new Roles { Id = 18, Name = "МОТОРИСТ 1 КЛАССА-ЭЛЕКТРИК 1 КЛАССА" },
                new Roles { Id = 19, Name = "ПОВАР-ПЕКАРЬ" },
                new Roles { Id = 20, Name = "БУФЕТЧИК-ДНЕВАЛЬНЫЙ" },
                new Roles { Id = 21, Name = "ПОМОЩНИК КАПИТАНА ПО РАДИОЭЛЕКТРОНИКЕ" },
                new Roles { Id = 22, Name = "ПОМОЩНИК КАПИТАНА" },
                new Roles { Id = 23, Name = "ДУБЛЕР СТАРШЕГО ЭЛЕКТРОМЕХАНИКА" },
                new Roles { Id = 24, Name = "СТАРШИЙ МАТРОС-СТАРШИНА БАРЖИ" },
                new Roles { Id = 25, Name = "ПРАКТИКАНТ МАШИН" },
                new Roles { Id = 26, Name = "ПРАКТИКАНТ ПАЛУБ" },
                new Roles { Id = 27, Name = "ПРАКТИКАНТ ЭЛЕКТРИК" },
                new Roles { Id = 28, Name = "ВАХТЕННЫЙ МАТРОС" },
                new Roles { Id = 29, Name = "МОТОРИСТ 1 КЛАССА-ГЭС"}
            );
        }
    }
}
