using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanneVio.Persistence.Migrations;

/// <summary>
/// The schema at version 3 (access control and audit log), the one a legacy database is stamped
/// as. Written by hand; its id must match SqliteDatabaseInitializer's.
/// </summary>
[DbContext(typeof(PersistenceDbContext))]
[Migration("20260418062109_InitialSqliteSchema")]
public sealed class InitialSqliteSchema : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "SchemaVersions",
            columns: table => new
            {
                MigrationVersion = table.Column<int>(type: "INTEGER", nullable: false),
                AppliedUtc = table.Column<string>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table => table.PrimaryKey("PK_SchemaVersions", x => x.MigrationVersion));

        migrationBuilder.CreateTable(
            name: "AppMetadata",
            columns: table => new
            {
                Key = table.Column<string>(type: "TEXT", nullable: false),
                Value = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_AppMetadata", x => x.Key));

        migrationBuilder.CreateTable(
            name: "Users",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                IdentityProvider = table.Column<string>(type: "TEXT", nullable: false),
                IdentityKey = table.Column<string>(type: "TEXT", nullable: false),
                DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                LastLoginUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_Users", x => x.Id));

        migrationBuilder.CreateTable(
            name: "Roles",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Roles", x => x.Id));

        migrationBuilder.CreateTable(
            name: "UserRoles",
            columns: table => new
            {
                UserId = table.Column<int>(type: "INTEGER", nullable: false),
                RoleId = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UserRoles", x => new { x.UserId, x.RoleId });
                table.ForeignKey("FK_UserRoles_Users_UserId", x => x.UserId, "Users", "Id", onDelete: ReferentialAction.Cascade);
                table.ForeignKey("FK_UserRoles_Roles_RoleId", x => x.RoleId, "Roles", "Id", onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "AuditLogs",
            columns: table => new
            {
                Id = table.Column<long>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                EventType = table.Column<string>(type: "TEXT", nullable: false),
                ActorIdentityProvider = table.Column<string>(type: "TEXT", nullable: true),
                ActorIdentityKey = table.Column<string>(type: "TEXT", nullable: true),
                TargetType = table.Column<string>(type: "TEXT", nullable: true),
                TargetKey = table.Column<string>(type: "TEXT", nullable: true),
                Details = table.Column<string>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_AuditLogs", x => x.Id));

        migrationBuilder.CreateIndex("IX_Users_IdentityProvider_IdentityKey", "Users", new[] { "IdentityProvider", "IdentityKey" }, unique: true);
        migrationBuilder.CreateIndex("IX_Roles_Name", "Roles", "Name", unique: true);
        migrationBuilder.CreateIndex("IX_UserRoles_RoleId", "UserRoles", "RoleId");

        foreach (var version in new[] { DatabaseSchemaCatalog.InitialVersion, DatabaseSchemaCatalog.AccessControlVersion, DatabaseSchemaCatalog.AuditLogVersion })
        {
            migrationBuilder.InsertData("SchemaVersions", "MigrationVersion", version);
        }
    }
}
