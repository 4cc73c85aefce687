using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanneVio.Persistence.Migrations;

/// <summary>
/// Schema version 5: the users' Revision, the concurrency token of user updates. Existing users
/// start at revision 1.
/// </summary>
[DbContext(typeof(PersistenceDbContext))]
[Migration("20260418062111_UserConcurrencyRevision")]
public sealed class UserConcurrencyRevision : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<int>("Revision", "Users", type: "INTEGER", nullable: false, defaultValue: 1);
        migrationBuilder.InsertData("SchemaVersions", "MigrationVersion", DatabaseSchemaCatalog.UserConcurrencyRevisionVersion);
    }
}
