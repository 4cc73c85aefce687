using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LanneVio.Persistence.Migrations;

/// <summary>
/// Schema version 4: résumé documents with their owner and who created and last updated them.
/// </summary>
[DbContext(typeof(PersistenceDbContext))]
[Migration("20260418062110_ResumeDocumentOwnership")]
public sealed class ResumeDocumentOwnership : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "ResumeDocuments",
            columns: table => new
            {
                Id = table.Column<long>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                OwnerUserId = table.Column<int>(type: "INTEGER", nullable: false),
                CreatedByUserId = table.Column<int>(type: "INTEGER", nullable: false),
                UpdatedByUserId = table.Column<int>(type: "INTEGER", nullable: false),
                DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: true),
                Status = table.Column<string>(type: "TEXT", nullable: false),
                JsonContent = table.Column<string>(type: "TEXT", nullable: false),
                Revision = table.Column<int>(type: "INTEGER", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ResumeDocuments", x => x.Id);
                table.ForeignKey("FK_ResumeDocuments_Users_OwnerUserId", x => x.OwnerUserId, "Users", "Id", onDelete: ReferentialAction.Restrict);
                table.ForeignKey("FK_ResumeDocuments_Users_CreatedByUserId", x => x.CreatedByUserId, "Users", "Id", onDelete: ReferentialAction.Restrict);
                table.ForeignKey("FK_ResumeDocuments_Users_UpdatedByUserId", x => x.UpdatedByUserId, "Users", "Id", onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex("IX_ResumeDocuments_OwnerUserId", "ResumeDocuments", "OwnerUserId");
        migrationBuilder.CreateIndex("IX_ResumeDocuments_CreatedByUserId", "ResumeDocuments", "CreatedByUserId");
        migrationBuilder.CreateIndex("IX_ResumeDocuments_UpdatedByUserId", "ResumeDocuments", "UpdatedByUserId");
        migrationBuilder.InsertData("SchemaVersions", "MigrationVersion", DatabaseSchemaCatalog.ResumeDocumentOwnershipVersion);
    }
}
