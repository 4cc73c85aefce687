/*
 * Runs the SQLite persistence layer against a database file in a fresh temporary folder per test,
 * removed again in Dispose. The settings enable the database, and ResolveEffectiveProfile yields
 * the profile that the repositories and the connection-string helper share. The tests cover first
 * creation and repeat starts, upgrading a database that has no migration history, and the
 * multi-user start. They also cover revision-based conflicts and the rule that an active
 * Administrator must remain. Assertions read state with raw SQL on new connections, apart from any
 * EF context, and ReadSchemaState folds tables, roles, schema versions and the migration count
 * into one comparable string.
 */
using LanneVio.Abstractions;
using LanneVio.MyApplication;
using LanneVio.Persistence;
using LanneVio.SharedResources;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace LanneVio.Tests;

public sealed class PersistenceTests : IDisposable
{
    /// <summary>
    /// The Guid in the "N" format, 32 hex digits with no hyphens, keeps every test's database apart
    /// from the others.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "lannevio-persistence-" + Guid.NewGuid().ToString("N"));
    private readonly AppConfig _config;
    private readonly DatabaseProfileSettings _profile;

    public PersistenceTests()
    {
        // Only Database is overridden; all other settings keep their AppSettings defaults.
        _config = new AppConfig(new AppSettings())
        {
            Database = new DatabaseSettings { Enabled = true, Provider = "Sqlite", DatabasePath = Path.Combine(_directory, "data", "lannevio.db") }
        };
        // Resolved once here; every repository and raw connection in the test uses this same
        // profile.
        _profile = _config.Database.ResolveEffectiveProfile();
    }

    public void Dispose()
    {
        // Removes the database file and everything else created under the test's folder.
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void New_database_gets_its_tables_and_the_four_roles_and_a_second_start_changes_nothing()
    {
        DatabaseBootstrapper.EnsureDatabase(_config, new NullAppLogger());
        var first = ReadSchemaState();
        // The second run is compared with the snapshot of the first, so a repeat start must change
        // no table, role, version or history row.
        DatabaseBootstrapper.EnsureDatabase(_config, new NullAppLogger());

        Assert.Equal(first, ReadSchemaState());
        // Expects eight tables in name order, four roles in Id order, schema versions 1 to 5, and
        // three migration history rows.
        Assert.Equal(
            "AppMetadata,AuditLogs,ResumeDocuments,Roles,SchemaVersions,UserRoles,Users,__EFMigrationsHistory"
            + "|Administrator,CvManager,StandardUser,ReadOnly|1,2,3,4,5|3",
            first);
    }

    [Fact]
    public void Legacy_database_at_schema_version_3_is_stamped_and_upgraded_keeping_its_users()
    {
        var options = new DbContextOptionsBuilder<PersistenceDbContext>().UseSqlite(SqliteDatabasePathResolver.CreateConnectionString(_profile)).Options;
        // SQLite creates a missing database file but not its folders, so the folder is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(SqliteDatabasePathResolver.ResolveDatabasePath(_profile))!);
        using (var dbContext = new PersistenceDbContext(options))
        {
            // Applies migrations only up to and including the named one.
            dbContext.GetService<IMigrator>().Migrate("20260418062109_InitialSqliteSchema");
            // With the history table gone, the database looks as if EF migrations never ran on it.
            dbContext.Database.ExecuteSqlRaw("DROP TABLE \"__EFMigrationsHistory\";");
            // The provider and key are stored in upper case; the assertion below finds them with
            // different casing.
            dbContext.Database.ExecuteSqlRaw(
                "INSERT INTO Users (IdentityProvider, IdentityKey, DisplayName, IsActive, CreatedUtc, UpdatedUtc) VALUES ('WINDOWS', 'OLD', 'Old', 1, '2024-01-01', '2024-01-01');");
        }

        DatabaseBootstrapper.EnsureDatabase(_config, new NullAppLogger());

        // After the upgrade the versions and history count match those of a new database.
        Assert.EndsWith("|1,2,3,4,5|3", ReadSchemaState());
        // The lookup with different casing still finds the row, and Revision 1 shows the existing
        // user got a starting revision during the upgrade.
        Assert.Equal(1, new LocalAccessRepository(_profile).FindUser("Windows", "old")!.Revision);
    }

    [Fact]
    public void Multi_user_start_creates_the_first_user_as_Administrator_and_the_next_as_StandardUser()
    {
        DatabaseBootstrapper.EnsureDatabase(_config, new NullAppLogger());
        // One holder is shared by all three starts; each start overwrites its Context.
        var holder = new CurrentUserContextHolder();
        var identity = new FixedIdentityProvider();

        // Without a multi-user licence nobody is signed in and nothing is stored.
        CreateBootstrapper(identity, holder).InitializeForLicense(new TestLicenseContext("Standard"));
        Assert.Null(holder.Context);
        Assert.Empty(new LocalAccessRepository(_profile).ListUsers(activeOnly: false));

        identity.Identity = new WindowsIdentityInfo("Windows", @"VM\anna", "anna");
        CreateBootstrapper(identity, holder).InitializeForLicense(new TestLicenseContext("MultiUser"));
        // The first stored user of a multi-user start becomes Administrator.
        Assert.Equal(["Administrator"], holder.Context!.RoleNames);

        identity.Identity = new WindowsIdentityInfo("Windows", @"VM\bjorn", "bjorn");
        CreateBootstrapper(identity, holder).InitializeForLicense(new TestLicenseContext("MultiUser"));
        // Any later user becomes StandardUser, and the display name is the identity's third value.
        Assert.Equal(["StandardUser"], holder.Context!.RoleNames);
        Assert.Equal("bjorn", holder.Context.DisplayName);
    }

    [Fact]
    public void Multi_user_start_refuses_an_inactive_user_and_audits_it()
    {
        DatabaseBootstrapper.EnsureDatabase(_config, new NullAppLogger());
        var repository = new LocalAccessRepository(_profile);
        var admin = repository.CreateUser("Windows", @"VM\anna", "anna", roleNames: ["Administrator"]);
        var user = repository.CreateUser("Windows", @"VM\bjorn", "bjorn", roleNames: ["StandardUser"]);
        // The administrator deactivates the second user and clears its roles.
        repository.UpdateUserAccess(user.Id, isActive: false, [], user.Revision, actingUserId: admin.Id);
        // The holder starts with a context, so the Null assertion shows the refusal clears it.
        var holder = new CurrentUserContextHolder { Context = new CurrentLocalUserContext() };
        var identity = new FixedIdentityProvider { Identity = new WindowsIdentityInfo("Windows", @"VM\bjorn", "bjorn") };

        var exception = Assert.Throws<InvalidOperationException>(
            () => CreateBootstrapper(identity, holder).InitializeForLicense(new TestLicenseContext("MultiUser")));

        Assert.Contains(@"VM\bjorn", exception.Message);
        Assert.Null(holder.Context);
        // Exactly one audit row of the inactive-user denial type is written.
        Assert.Equal(1L, ExecuteScalar("SELECT COUNT(*) FROM AuditLogs WHERE EventType = 'multiuser_access_denied_inactive_user';"));
    }

    [Fact]
    public void Saving_with_a_stale_revision_raises_the_conflict()
    {
        DatabaseBootstrapper.EnsureDatabase(_config, new NullAppLogger());
        var users = new LocalAccessRepository(_profile);
        var owner = users.CreateUser("Windows", @"VM\anna", "anna", roleNames: ["Administrator"]);
        var documents = new LocalResumeDocumentRepository(_profile);
        var document = documents.CreateDocument(owner.Id, owner.Id, "CV", "{}", "Draft");

        // Saving with the current revision succeeds and moves it from 1 to 2.
        var saved = documents.UpdateDocument(document.Id, owner.Id, document.Revision, "{\"a\":1}", null);
        // Reusing revision 1 now conflicts, and the exception reports current revision 2 with
        // IsDeleted false.
        var stale = Assert.Throws<LocalConcurrencyConflictException>(
            () => documents.UpdateDocument(document.Id, owner.Id, document.Revision, "{\"a\":2}", null));
        // An id with no row also raises the conflict, but with IsDeleted true.
        var gone = Assert.Throws<LocalConcurrencyConflictException>(
            () => documents.UpdateDocument(document.Id + 1, owner.Id, 1, "{}", null));
        var renamed = users.UpdateUserAccess(owner.Id, "Anna", true, ["Administrator"], owner.Revision);
        var staleUser = Assert.Throws<LocalConcurrencyConflictException>(
            () => users.UpdateUserAccess(owner.Id, "Anne", true, ["Administrator"], owner.Revision));

        Assert.Equal((2, 2, false, true), (saved.Revision, stale.CurrentRevision, stale.IsDeleted, gone.IsDeleted));
        // The rejected write left the stored JSON from the first update.
        Assert.Equal("{\"a\":1}", Assert.Single(documents.ListDocumentsForOwner(owner.Id)).JsonContent);
        // The user conflict reports revision 2, and the display name stays as the accepted rename
        // left it.
        Assert.Equal((2, "Anna"), (staleUser.CurrentRevision!.Value, users.FindUserById(owner.Id)!.DisplayName));
        Assert.Equal(2, renamed.Revision);

        // Revision is the concurrency token, so a context holding an older copy cannot overwrite.
        var options = new DbContextOptionsBuilder<PersistenceDbContext>().UseSqlite(SqliteDatabasePathResolver.CreateConnectionString(_profile)).Options;
        // This context loads the user at revision 2; the repository update then moves the stored
        // row to 3. Bumping the copy to 3 makes EF update where Revision still equals the original
        // 2. No row matches, so SaveChanges throws.
        using var staleContext = new PersistenceDbContext(options);
        var staleCopy = staleContext.Users.Single(x => x.Id == owner.Id);
        users.UpdateUserAccess(owner.Id, "Anne", true, ["Administrator"], renamed.Revision);
        staleCopy.Revision += 1;
        Assert.Throws<DbUpdateConcurrencyException>(() => staleContext.SaveChanges());

        // A role assignment counts as a change: an edit read before it cannot drop the new role.
        var beforeAssign = users.FindUserById(owner.Id)!;
        // Assigning a role by identity raises the user's revision, so beforeAssign's revision is
        // stale.
        users.AssignRole("Windows", @"VM\anna", "CvManager");
        Assert.Throws<LocalConcurrencyConflictException>(() => users.UpdateUserAccess(owner.Id, "Anna", true, ["Administrator"], beforeAssign.Revision));
    }

    [Fact]
    public void The_last_active_Administrator_cannot_be_removed_or_deactivated()
    {
        DatabaseBootstrapper.EnsureDatabase(_config, new NullAppLogger());
        var repository = new LocalAccessRepository(_profile);
        var admin = repository.CreateUser("Windows", @"VM\anna", "anna", roleNames: ["Administrator"]);
        var user = repository.CreateUser("Windows", @"VM\bjorn", "bjorn", roleNames: ["StandardUser"]);

        var deactivate = Assert.Throws<InvalidOperationException>(
            () => repository.UpdateUserAccess(admin.Id, isActive: false, ["Administrator"], admin.Revision));
        var demote = Assert.Throws<InvalidOperationException>(
            () => repository.UpdateUserAccess(admin.Id, isActive: true, ["StandardUser"], admin.Revision));
        var delete = Assert.Throws<InvalidOperationException>(() => repository.DeleteUser(admin.Id, admin.Revision));
        // Deactivating, demoting and deleting the only active Administrator are all refused with
        // the same message.
        Assert.All([deactivate, demote, delete], x => Assert.Equal(Resource1.Msg_MultiUserManagementMustHaveActiveAdministrator, x.Message));

        // With a second administrator the first can go, and its role links go with it; a user who
        // owns a résumé cannot be deleted.
        repository.UpdateUserAccess(user.Id, isActive: true, ["Administrator"], user.Revision, actingUserId: admin.Id);
        var owner = repository.CreateUser("Windows", @"VM\carl", "carl", roleNames: ["StandardUser"]);
        // The document is owned by the third user, which blocks that user's deletion below.
        new LocalResumeDocumentRepository(_profile).CreateDocument(owner.Id, user.Id, "CV", "{}", "Draft");
        repository.DeleteUser(admin.Id, admin.Revision);
        // Two links remain: the promoted user's Administrator role, which replaced its
        // StandardUser role, and the third user's StandardUser role. The deleted administrator's
        // link is gone.
        Assert.Equal(2L, ExecuteScalar("SELECT COUNT(*) FROM UserRoles;"));
        Assert.Contains("related data", Assert.Throws<InvalidOperationException>(() => repository.DeleteUser(owner.Id, owner.Revision)).Message);
    }

    /// <summary>
    /// A new bootstrapper for each start, sharing this test's config and the given holder.
    /// </summary>
    private MultiUserAccessBootstrapper CreateBootstrapper(IWindowsIdentityProvider identity, CurrentUserContextHolder holder)
        => new(_config, new NullAppLogger(), identity, holder);

    private string ReadSchemaState()
    {
        return string.Join(
            "|",
            ReadColumn("SELECT name FROM sqlite_master WHERE type = 'table' AND name <> 'sqlite_sequence' ORDER BY name;"),
            ReadColumn("SELECT Name FROM Roles ORDER BY Id;"),
            ReadColumn("SELECT MigrationVersion FROM SchemaVersions ORDER BY MigrationVersion;"),
            ExecuteScalar("SELECT COUNT(*) FROM \"__EFMigrationsHistory\";"));
    }

    /// <summary>
    /// Opens its own connection and returns the first column of every row as text, joined by
    /// commas. It returns an empty string when no row matches.
    /// </summary>
    private string ReadColumn(string sql)
    {
        using var connection = new SqliteConnection(SqliteDatabasePathResolver.CreateConnectionString(_profile));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
        {
            values.Add(Convert.ToString(reader.GetValue(0))!);
        }

        return string.Join(",", values);
    }

    private object ExecuteScalar(string sql)
    {
        using var connection = new SqliteConnection(SqliteDatabasePathResolver.CreateConnectionString(_profile));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Returns the first column of the first row. SQLite integers come back as long, which is
        // why the COUNT assertions compare with 1L and 2L.
        return command.ExecuteScalar()!;
    }

    /// <summary>
    /// Identity can be set, so one provider can stand for successive Windows users.
    /// </summary>
    private sealed class FixedIdentityProvider : IWindowsIdentityProvider
    {
        public WindowsIdentityInfo Identity { get; set; } = new("Windows", @"VM\nobody", "nobody");

        public WindowsIdentityInfo GetCurrentIdentity() => Identity;
    }

    /// <summary>
    /// Only the licence type name varies; it is never a trial and includes every module.
    /// </summary>
    private sealed class TestLicenseContext(string licenseTypeName) : ILicenseContext
    {
        public bool IsTrial => false;

        public string LicenseTypeName => licenseTypeName;

        public string LicenseTypeDisplay => licenseTypeName;

        public bool IsModuleIncluded(string moduleName) => true;

        public string LicenseDetailsText() => licenseTypeName;
    }

    private sealed class NullAppLogger : IAppLogger
    {
        public void LogTrace(string message, params object[] args) { }
        public void LogDebug(string message, params object[] args) { }
        public void LogInformation(string message, params object[] args) { }
        public void LogWarning(string message, params object[] args) { }
        public void LogError(Exception ex, string message, params object[] args) { }
        public void LogCritical(Exception ex, string message, params object[] args) { }
    }
}
