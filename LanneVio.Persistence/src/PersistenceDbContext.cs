using Microsoft.EntityFrameworkCore;

namespace LanneVio.Persistence;

/// <summary>
/// The local database: users, roles, their links, the audit log and résumé documents. The schema
/// is built by the hand-written migrations in Migrations/.
/// </summary>
public sealed class PersistenceDbContext : DbContext
{
    public PersistenceDbContext(DbContextOptions<PersistenceDbContext> options)
        : base(options)
    {
    }

    public DbSet<UserRecord> Users => Set<UserRecord>();

    public DbSet<RoleRecord> Roles => Set<RoleRecord>();

    public DbSet<UserRoleRecord> UserRoles => Set<UserRoleRecord>();

    public DbSet<AuditLogRecord> AuditLogs => Set<AuditLogRecord>();

    public DbSet<ResumeDocumentRecord> ResumeDocuments => Set<ResumeDocumentRecord>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UserRecord>(entity =>
        {
            entity.ToTable("Users");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.IdentityProvider).IsRequired();
            entity.Property(x => x.IdentityKey).IsRequired();
            entity.Property(x => x.DisplayName).IsRequired();
            // Every update bumps Revision, so SaveChanges fails when another session saved first.
            entity.Property(x => x.Revision).IsConcurrencyToken();
            entity.HasIndex(x => new { x.IdentityProvider, x.IdentityKey }).IsUnique();
        });

        modelBuilder.Entity<RoleRecord>(entity =>
        {
            entity.ToTable("Roles");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Id).ValueGeneratedNever();
            entity.Property(x => x.Name).IsRequired();
            entity.HasIndex(x => x.Name).IsUnique();
        });

        modelBuilder.Entity<UserRoleRecord>(entity =>
        {
            entity.ToTable("UserRoles");
            entity.HasKey(x => new { x.UserId, x.RoleId });
            entity.HasOne(x => x.User)
                  .WithMany(x => x.UserRoles)
                  .HasForeignKey(x => x.UserId)
                  .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(x => x.Role)
                  .WithMany(x => x.UserRoles)
                  .HasForeignKey(x => x.RoleId)
                  .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<AuditLogRecord>(entity =>
        {
            entity.ToTable("AuditLogs");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.EventType).IsRequired();
        });

        modelBuilder.Entity<ResumeDocumentRecord>(entity =>
        {
            entity.ToTable("ResumeDocuments");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.DisplayName).IsRequired();
            entity.Property(x => x.Status).IsRequired();
            entity.Property(x => x.JsonContent).IsRequired();
            entity.Property(x => x.Revision).IsConcurrencyToken();
            // Three links to Users, so each pair is named; a user with documents cannot be deleted.
            entity.HasOne(x => x.OwnerUser)
                  .WithMany(x => x.OwnedResumeDocuments)
                  .HasForeignKey(x => x.OwnerUserId)
                  .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.CreatedByUser)
                  .WithMany(x => x.CreatedResumeDocuments)
                  .HasForeignKey(x => x.CreatedByUserId)
                  .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.UpdatedByUser)
                  .WithMany(x => x.UpdatedResumeDocuments)
                  .HasForeignKey(x => x.UpdatedByUserId)
                  .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
