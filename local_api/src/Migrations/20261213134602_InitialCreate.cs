/*
 * Builds the PostgreSQL schema for the local store and fills in its starting data. Up creates
 * eight tables: the ones with no foreign keys come first, and each dependent table follows the
 * table its key points at. It then inserts one settings row and the role list, and last it indexes
 * every foreign-key column. Down drops the same eight tables, each dependent one before the table
 * it references, so no drop is refused over a live constraint. Users is the hub: photos, spoof
 * marks and history events point at it, and history videos point at events, so deletes cascade
 * down that chain.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace local_api.src.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All settings live in one wide row, so each new setting means a new column here and a
            // matching value in the seed insert below. Every column except SyncGetTime,
            // SyncSendTime and ChangeTimeUtc is NOT NULL, and only ChangeTimeUtc has a database
            // default, so any insert must supply all the others. The four text[] columns hold
            // lists and are seeded as empty arrays. IdentityByDefaultColumn still accepts an
            // explicit Id, which lets the seed give this row Id 1.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AlcotesterAddress = table.Column<string>(type: "text", nullable: false),
                    TabletAddress = table.Column<string>(type: "text", nullable: false),
                    EnableTemperature = table.Column<bool>(type: "boolean", nullable: false),
                    EnableAlcohol = table.Column<bool>(type: "boolean", nullable: false),
                    TimeOut = table.Column<int>(type: "integer", nullable: false),
                    EnableTelegram = table.Column<bool>(type: "boolean", nullable: false),
                    TelegramAddress = table.Column<string>(type: "text", nullable: false),
                    EnableSmtp = table.Column<bool>(type: "boolean", nullable: false),
                    SmtpServerAddress = table.Column<string>(type: "text", nullable: false),
                    SmtpServerPort = table.Column<int>(type: "integer", nullable: false),
                    SmtpServerSendTo = table.Column<string>(type: "text", nullable: false),
                    SmtpServerUser = table.Column<string>(type: "text", nullable: false),
                    SmtpServerPass = table.Column<string>(type: "text", nullable: false),
                    EnableSync = table.Column<bool>(type: "boolean", nullable: false),
                    SyncServerAddress = table.Column<string>(type: "text", nullable: false),
                    EnableUsersSync = table.Column<bool>(type: "boolean", nullable: false),
                    AllowNewRole = table.Column<bool>(type: "boolean", nullable: false),
                    SyncInterval = table.Column<int>(type: "integer", nullable: false),
                    UserTimeout = table.Column<int>(type: "integer", nullable: false),
                    EnableTurniket = table.Column<bool>(type: "boolean", nullable: false),
                    AliasName = table.Column<string>(type: "text", nullable: false),
                    SyncGetTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SyncSendTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SyncNoneCompleted = table.Column<bool>(type: "boolean", nullable: false),
                    DatePoverka = table.Column<string>(type: "text", nullable: false),
                    AlcotesterNumber = table.Column<string>(type: "text", nullable: false),
                    AlcoMaxValueToOpenTurniket = table.Column<int>(type: "integer", nullable: false),
                    OpenTurniketForExtraProperty1 = table.Column<string[]>(type: "text[]", nullable: false),
                    OpenTurniketForExtraProperty2 = table.Column<string[]>(type: "text[]", nullable: false),
                    OpenTurniketForExtraProperty3 = table.Column<string[]>(type: "text[]", nullable: false),
                    OpenTurniketForRoles = table.Column<string[]>(type: "text[]", nullable: false),
                    NewSyncEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    EnableAutoUpdate = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<string>(type: "text", nullable: false),
                    ChangeTimeUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true, defaultValueSql: "CURRENT_TIMESTAMP"),
                    ComputerLocalIp = table.Column<string>(type: "text", nullable: false),
                    RouterExternalIp = table.Column<string>(type: "text", nullable: false),
                    HostName = table.Column<string>(type: "text", nullable: false),
                    AnonymousMode = table.Column<bool>(type: "boolean", nullable: false),
                    EnableTerminal = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key; nothing in the schema stops a second settings row from
                    // being inserted.
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // Roles is a standalone list of names with no foreign key into it, so Users.Role
            // stores a role as free text rather than as an Id from this table.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            // Unidentified faces have no link to Users and are not removed by any cascade; LifeEnd
            // is required and ChangeTime may be null.
            migrationBuilder.CreateTable(
                name: "UnIdentifiedUser",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UrlFoto = table.Column<string>(type: "text", nullable: false),
                    DateTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ChangeTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LifeEnd = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UnIdentifiedUser", x => x.Id);
                });

            // Users has a text primary key with no value generation, so whoever inserts a user
            // must supply its Id. That same string is what HistoryEvents, UserPhotos and
            // UsersThatTriedToSpoof store in their UserId columns. Status is stored as an integer;
            // ReportService filters out UserStatus.Removed rather than expecting such rows to be
            // gone, so a removed user keeps its row and its history.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Sex = table.Column<string>(type: "text", nullable: false),
                    IdTerminal = table.Column<string>(type: "text", nullable: false),
                    Synchronized = table.Column<bool>(type: "boolean", nullable: false),
                    Role = table.Column<string>(type: "text", nullable: false),
                    ExtraProperty1 = table.Column<string>(type: "text", nullable: false),
                    ExtraProperty2 = table.Column<string>(type: "text", nullable: false),
                    ExtraProperty3 = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ChangeTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastPassTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // One row per pass. Temperature is text and may be null, while Alcohol is a required
            // double precision, the reading SendLoops rounds to two places before comparing it
            // with 0. Status is an integer enum that ReportService writes out by name.
            migrationBuilder.CreateTable(
                name: "HistoryEvents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    Temperature = table.Column<string>(type: "text", nullable: true),
                    Alcohol = table.Column<double>(type: "double precision", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    DateTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Synchronized = table.Column<bool>(type: "boolean", nullable: false),
                    ManyFaces = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Events are ordered by this identity Id when ReportService lists them.
                    table.PrimaryKey("PK_HistoryEvents", x => x.Id);
                    // UserId is nullable, so an event without a user is allowed and no cascade
                    // reaches it. An event with a user is deleted when that user is deleted, and
                    // that delete cascades on to the event's videos.
                    table.ForeignKey(
                        name: "FK_HistoryEvents_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ImageNumber holds the slot number that UserImageWithNumber.Number carries. The only
            // index here is the non-unique one on UserId created below, so the schema itself does
            // not keep a user and slot pair unique.
            migrationBuilder.CreateTable(
                name: "UserPhotos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: false),
                    Image = table.Column<string>(type: "text", nullable: false),
                    ImageNumber = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserPhotos", x => x.Id);
                    // Deleting a user deletes all of that user's photos.
                    table.ForeignKey(
                        name: "FK_UserPhotos_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row holds just a user id. Without a unique index on UserId, the same user may
            // appear in more than one row.
            migrationBuilder.CreateTable(
                name: "UsersThatTriedToSpoof",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsersThatTriedToSpoof", x => x.Id);
                    // A spoof mark goes away with its user.
                    table.ForeignKey(
                        name: "FK_UsersThatTriedToSpoof_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each video belongs to exactly one history event, since HistoryEventId is required.
            // Its Synchronized flag and nullable SentTime are separate from the Synchronized flag
            // on the event.
            migrationBuilder.CreateTable(
                name: "HistoryVideos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    HistoryEventId = table.Column<int>(type: "integer", nullable: false),
                    FilePath = table.Column<string>(type: "text", nullable: false),
                    Synchronized = table.Column<bool>(type: "boolean", nullable: false),
                    VideoDateTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SentTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HistoryVideos", x => x.Id);
                    // Cascades from HistoryEvents, so deleting a user removes its events and then
                    // their videos.
                    table.ForeignKey(
                        name: "FK_HistoryVideos_HistoryEvents_HistoryEventId",
                        column: x => x.HistoryEventId,
                        principalTable: "HistoryEvents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds the settings row with Id 1. The column names are listed alphabetically and the
            // values array is matched to them by position, so a new column needs its value at the
            // same index. For example, the third value from the end, 10000, is TimeOut, and 60000,
            // just before SyncNoneCompleted's false, is SyncInterval. ChangeTimeUtc is not in the
            // list, so it takes its CURRENT_TIMESTAMP default. The seed turns on the alcohol,
            // temperature and terminal switches and leaves every other Enable switch off, so by
            // default SendLoops grants access from the reading alone.
            migrationBuilder.InsertData(
                table: "AppSettings",
                columns: new[] { "Id", "AlcoMaxValueToOpenTurniket", "AlcotesterAddress", "AlcotesterNumber", "AliasName", "AllowNewRole", "AnonymousMode", "ComputerLocalIp", "DatePoverka", "EnableAlcohol", "EnableAutoUpdate", "EnableSmtp", "EnableSync", "EnableTelegram", "EnableTemperature", "EnableTerminal", "EnableTurniket", "EnableUsersSync", "HostName", "NewSyncEnabled", "OpenTurniketForExtraProperty1", "OpenTurniketForExtraProperty2", "OpenTurniketForExtraProperty3", "OpenTurniketForRoles", "RouterExternalIp", "SmtpServerAddress", "SmtpServerPass", "SmtpServerPort", "SmtpServerSendTo", "SmtpServerUser", "SyncGetTime", "SyncInterval", "SyncNoneCompleted", "SyncSendTime", "SyncServerAddress", "TabletAddress", "TelegramAddress", "TimeOut", "UserTimeout", "Version" },
                values: new object[] { 1, 0, "http://192.168.1.105:80/cmd", "", "", false, false, "", "", true, false, false, false, false, true, true, false, false, "PlaceholderName", false, new string[0], new string[0], new string[0], new string[0], "", "", "", 587, "", "", new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc), 60000, false, new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc), "http://localhost:8080", "http://192.168.1.102:80", "", 10000, 0, "" });

            // Inserts the 29 role names with fixed ids 1 to 29 through a two-dimensional object
            // array, one row per id and name pair, which is why CA1814 is suppressed at the top of
            // the file.
            migrationBuilder.InsertData(
                table: "Roles",
                columns: new[] { "Id", "Name" },
                values: new object[,]
                {
                    { 1, "КАПИТАН" },
                    { 2, "СТАРШИЙ ПОМОЩНИК КАПИТАНА" },
                    { 3, "2 ПОМОЩНИК КАПИТАНА" },
                    { 4, "3 ПОМОЩНИК КАПИТАНА" },
                    { 5, "СТАРШИЙ МЕХАНИК" },
                    { 6, "2 МЕХАНИК" },
                    { 7, "3 МЕХАНИК" },
                    { 8, "4 МЕХАНИК" },
                    { 9, "СТАРШИЙ ЭЛЕКТРОМЕХАНИК" },
                    { 10, "2-Й ЭЛЕКТРОМЕХАНИК" },
                    { 11, "3-Й ЭЛЕКТРОМЕХАНИК" },
                    { 12, "БОЦМАН" },
                    { 13, "СТАРШИЙ МАТРОС" },
                    { 14, "МАТРОС 1 КЛАССА" },
                    { 15, "СТАРШИЙ МОТОРИСТ-ГЭС" },
                    { 16, "МОТОРИСТ 1 КЛАССА-ТОКАРЬ-КЛАДОВЩИК" },
                    { 17, "МОТОРИСТ 1 КЛАССА-МАТРОС 1 КЛАССА" },
                    { 18, "МОТОРИСТ 1 КЛАССА-ЭЛЕКТРИК 1 КЛАССА" },
                    { 19, "ПОВАР-ПЕКАРЬ" },
                    { 20, "БУФЕТЧИК-ДНЕВАЛЬНЫЙ" },
                    { 21, "ПОМОЩНИК КАПИТАНА ПО РАДИОЭЛЕКТРОНИКЕ" },
                    { 22, "ПОМОЩНИК КАПИТАНА" },
                    { 23, "ДУБЛЕР СТАРШЕГО ЭЛЕКТРОМЕХАНИКА" },
                    { 24, "СТАРШИЙ МАТРОС-СТАРШИНА БАРЖИ" },
                    { 25, "ПРАКТИКАНТ МАШИН" },
                    { 26, "ПРАКТИКАНТ ПАЛУБ" },
                    { 27, "ПРАКТИКАНТ ЭЛЕКТРИК" },
                    { 28, "ВАХТЕННЫЙ МАТРОС" },
                    { 29, "МОТОРИСТ 1 КЛАССА-ГЭС" }
                });

            // PostgreSQL does not index the referencing side of a foreign key on its own, so these
            // four indexes serve lookups by user or by event and the scans that cascading deletes
            // make.
            migrationBuilder.CreateIndex(
                name: "IX_HistoryEvents_UserId",
                table: "HistoryEvents",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_HistoryVideos_HistoryEventId",
                table: "HistoryVideos",
                column: "HistoryEventId");

            migrationBuilder.CreateIndex(
                name: "IX_UserPhotos_UserId",
                table: "UserPhotos",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_UsersThatTriedToSpoof_UserId",
                table: "UsersThatTriedToSpoof",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AppSettings, Roles and UnIdentifiedUser have no foreign keys, so their position in
            // this order does not matter; the other tables must be dropped with dependents first.
            migrationBuilder.DropTable(
                name: "AppSettings");

            // HistoryVideos must go before HistoryEvents because its key points at that table.
            migrationBuilder.DropTable(
                name: "HistoryVideos");

            migrationBuilder.DropTable(
                name: "Roles");

            migrationBuilder.DropTable(
                name: "UnIdentifiedUser");

            migrationBuilder.DropTable(
                name: "UserPhotos");

            migrationBuilder.DropTable(
                name: "UsersThatTriedToSpoof");

            // HistoryEvents can only be dropped once HistoryVideos is gone.
            migrationBuilder.DropTable(
                name: "HistoryEvents");

            // Users comes last, after UserPhotos, UsersThatTriedToSpoof and HistoryEvents, the
            // three tables that reference it.
            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}
