/*
 * Manages local user accounts, their role links, audit entries and whole-database copies over
 * SQLite. The access repository opens a new context for each operation, normalizes identity values
 * and role names, and enforces its rules before saving: an active user needs a role, at least one
 * active Administrator must remain, and a named acting user must be an active Administrator to
 * create users or newly grant Administrator. Updates and deletes compare a caller-supplied
 * revision with the stored one. They raise a conflict exception on a mismatch, on a missing row,
 * or when SaveChanges reports a concurrency conflict. The audit repository and the backup service
 * each work independently from the database profile settings.
 */
namespace LanneVio.Persistence;

using LanneVio.MyApplication;
using System.Globalization;
using LanneVio.SharedResources;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Resource1 = LanneVio.SharedResources.Resource1;

public sealed partial class LocalAccessRepository
{
    /// <summary>
    /// Every public method asks this factory for a new context and disposes it on return, so no
    /// tracked state carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<PersistenceDbContext> _contextFactory;

    /// <summary>
    /// Initializes a new instance with an injected EF Core context factory.
    /// </summary>
    /// <param name="contextFactory">Factory used to create per-operation contexts.</param>
    public LocalAccessRepository(IDbContextFactory<PersistenceDbContext> contextFactory)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
    }

    /// <summary>
    /// Builds an internal SQLite context factory from a database profile.
    /// </summary>
    public LocalAccessRepository(DatabaseProfileSettings settings)
        : this(new LocalDbContextFactory(settings))
    {
    }

    public UserRecord CreateUser(
        string identityProvider,
        string identityKey,
        string displayName,
        bool isActive = true,
        IReadOnlyCollection<string>? roleNames = null,
        int? actingUserId = null)
    {
        ValidateIdentity(identityProvider, identityKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        var normalizedProvider = NormalizeIdentityValue(identityProvider);
        var normalizedKey = NormalizeIdentityValue(identityKey);
        // A null role list becomes empty, so an inactive user may be created with no roles while
        // an active one is rejected by the next check.
        var normalizedRoleNames = NormalizeRoleNames(roleNames);
        EnsureActiveUserHasRoles(isActive, normalizedRoleNames);
        using var dbContext = CreateDbContext();
        // Compares normalized values, so " alice " and "ALICE" are treated as the same identity
        // key.
        var exists = dbContext.Users
            .Any(x => x.IdentityProvider == normalizedProvider && x.IdentityKey == normalizedKey);
        if (exists)
        {
            throw new InvalidOperationException($"User '{identityProvider}:{identityKey}' already exists.");
        }

        // Without an acting user id both permission checks return early; they only restrict calls
        // that name an actor.
        EnsureActingUserCanCreateUsers(dbContext, actingUserId);
        // The target id is null because a new user cannot already hold Administrator, so any
        // Administrator grant here requires the actor to be an active Administrator.
        EnsureActingUserCanAssignAdministratorRole(dbContext, actingUserId, null, normalizedRoleNames);

        // One timestamp feeds both fields, so a fresh record has CreatedUtc equal to UpdatedUtc.
        var nowUtc = DateTime.UtcNow;
        var user = new UserRecord
        {
            IdentityProvider = normalizedProvider,
            IdentityKey = normalizedKey,
            DisplayName = displayName.Trim(),
            IsActive = isActive,
            CreatedUtc = nowUtc,
            UpdatedUtc = nowUtc
        };

        dbContext.Users.Add(user);

        if (normalizedRoleNames.Length > 0)
        {
            foreach (var role in ResolveRoles(dbContext, normalizedRoleNames))
            {
                // The link references the tracked user object instead of an id because User.Id has
                // not been set yet; the single SaveChanges below writes the user and its links
                // together.
                dbContext.UserRoles.Add(new UserRoleRecord
                {
                    User = user,
                    RoleId = role.Id
                });
            }
        }

        dbContext.SaveChanges();
        return user;
    }

    public UserRecord? FindUser(string identityProvider, string identityKey)
    {
        ValidateIdentity(identityProvider, identityKey);
        var normalizedProvider = NormalizeIdentityValue(identityProvider);
        var normalizedKey = NormalizeIdentityValue(identityKey);
        using var dbContext = CreateDbContext();
        // Roles are loaded in the same query because the context is disposed when this method
        // returns.
        return dbContext.Users
            .Include(x => x.UserRoles)
            .ThenInclude(x => x.Role)
            .SingleOrDefault(x => x.IdentityProvider == normalizedProvider && x.IdentityKey == normalizedKey);
    }

    public UserRecord? FindUserById(int userId)
    {
        using var dbContext = CreateDbContext();
        // Unlike FindUser, role links are not loaded here.
        return dbContext.Users
            .SingleOrDefault(x => x.Id == userId);
    }

    public IReadOnlyList<UserRecord> ListUsers(bool activeOnly = true)
    {
        using var dbContext = CreateDbContext();
        IQueryable<UserRecord> query = dbContext.Users;
        if (activeOnly)
        {
            query = query.Where(x => x.IsActive);
        }

        var users = new List<UserRecord>();
        // Identity key breaks ties so users with equal display names keep a stable order.
        users.AddRange(query.OrderBy(x => x.DisplayName).ThenBy(x => x.IdentityKey));
        return users;
    }

    public IReadOnlyList<string> ListRoleNames()
    {
        using var dbContext = CreateDbContext();
        var names = new List<string>();
        names.AddRange(dbContext.Roles.Select(x => x.Name).OrderBy(x => x));
        return names;
    }

    /// <summary>
    /// Adds one role without touching the others. Single throws when the user or role does not
    /// exist. Assigning a role the user already holds is a silent no-op and does not change
    /// UpdatedUtc or Revision.
    /// </summary>
    public void AssignRole(string identityProvider, string identityKey, string roleName, int? actingUserId = null)
    {
        ValidateIdentity(identityProvider, identityKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(roleName);

        var normalizedProvider = NormalizeIdentityValue(identityProvider);
        var normalizedKey = NormalizeIdentityValue(identityKey);
        using var dbContext = CreateDbContext();
        var user = dbContext.Users
            .Single(x => x.IdentityProvider == normalizedProvider && x.IdentityKey == normalizedKey);
        // The role name is trimmed but not case-folded, unlike identity values, so it must match
        // the stored name's casing exactly.
        var role = dbContext.Roles
            .Single(x => x.Name == roleName.Trim());

        // Uses the stored role name, so the Administrator guard sees the exact persisted spelling.
        EnsureActingUserCanAssignRole(dbContext, actingUserId, user.Id, role.Name);

        var alreadyAssigned = dbContext.UserRoles
            .Any(x => x.UserId == user.Id && x.RoleId == role.Id);
        if (alreadyAssigned)
        {
            return;
        }

        dbContext.UserRoles.Add(new UserRoleRecord
        {
            UserId = user.Id,
            RoleId = role.Id
        });
        // Bumping UpdatedUtc and Revision only on a real change makes any client holding the old
        // revision fail its next UpdateUser or DeleteUser.
        user.UpdatedUtc = DateTime.UtcNow;
        user.Revision += 1;
        dbContext.SaveChanges();
    }

    public IReadOnlyList<string> GetRoleNames(string identityProvider, string identityKey)
    {
        ValidateIdentity(identityProvider, identityKey);
        var normalizedProvider = NormalizeIdentityValue(identityProvider);
        var normalizedKey = NormalizeIdentityValue(identityKey);
        using var dbContext = CreateDbContext();
        var names = new List<string>();
        // Filters through the user navigation in one query; an unknown identity yields an empty
        // list, not an error.
        names.AddRange(dbContext.UserRoles
            .Where(x => x.User.IdentityProvider == normalizedProvider && x.User.IdentityKey == normalizedKey)
            .Select(x => x.Role.Name)
            .OrderBy(x => x));
        return names;
    }

    /// <summary>
    /// The revision check comes first, so a stale caller gets a conflict rather than a rule
    /// violation, and every rule check runs before SyncRoles and the field writes change tracked
    /// state.
    /// </summary>
    public UserRecord UpdateUser(
        int userId,
        string identityProvider,
        string identityKey,
        string displayName,
        bool isActive,
        IReadOnlyCollection<string> roleNames,
        int expectedRevision,
        int? actingUserId = null)
    {
        ValidateIdentity(identityProvider, identityKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentNullException.ThrowIfNull(roleNames);

        var normalizedProvider = NormalizeIdentityValue(identityProvider);
        var normalizedKey = NormalizeIdentityValue(identityKey);
        var normalizedRoleNames = NormalizeRoleNames(roleNames);
        EnsureActiveUserHasRoles(isActive, normalizedRoleNames);

        using var dbContext = CreateDbContext();
        // A missing row is reported as a conflict with a null current revision, since the caller's
        // copy refers to a user that no longer exists.
        var user = dbContext.Users.SingleOrDefault(x => x.Id == userId)
            ?? throw DeletedUser(userId, expectedRevision);

        // Example: the caller loaded revision 4 and another session saved revision 5; 4 differs
        // from 5, so the exception carries expected 4 and current 5.
        if (user.Revision != expectedRevision)
        {
            throw CreateUserConflictException(user, expectedRevision);
        }

        // Excludes the user's own row so keeping the same identity is not flagged as a duplicate.
        var duplicate = dbContext.Users
            .Any(x => x.Id != userId && x.IdentityProvider == normalizedProvider && x.IdentityKey == normalizedKey);
        if (duplicate)
        {
            throw new InvalidOperationException($"User '{identityProvider}:{identityKey}' already exists.");
        }

        var roles = ResolveRoles(dbContext, normalizedRoleNames);
        // Must run before the assignments below overwrite the stored identity; afterwards it would
        // compare the new values with themselves and always pass.
        EnsureCurrentUserIdentityMappingIsUnchanged(user, normalizedProvider, normalizedKey, actingUserId);
        // Passes when the user stays an active Administrator; otherwise some other active user
        // must hold Administrator, whether or not this user held it before.
        EnsureActiveAdministratorInvariant(dbContext, user.Id, isActive, normalizedRoleNames);
        EnsureActingUserCanAssignAdministratorRole(dbContext, actingUserId, user.Id, normalizedRoleNames);
        // Role link changes are only staged here and are written by the same SaveChanges as the
        // field changes.
        SyncRoles(dbContext, user.Id, roles);

        user.IdentityProvider = normalizedProvider;
        user.IdentityKey = normalizedKey;
        user.DisplayName = displayName.Trim();
        user.IsActive = isActive;
        user.UpdatedUtc = DateTime.UtcNow;
        // Incremented in memory; the stored revision changes only if SaveChanges succeeds.
        user.Revision += 1;

        try
        {
            dbContext.SaveChanges();
            return user;
        }
        catch (DbUpdateConcurrencyException)
        {
            using var reloadedContext = CreateDbContext();
            var current = reloadedContext.Users.SingleOrDefault(x => x.Id == userId)
                ?? throw DeletedUser(userId, expectedRevision);
            throw CreateUserConflictException(current, expectedRevision);
        }
    }

    public UserRecord UpdateUserAccess(
        int userId,
        bool isActive,
        IReadOnlyCollection<string> roleNames,
        int expectedRevision,
        int? actingUserId = null)
    {
        // Reads the stored identity and display name only to pass them back unchanged, so
        // UpdateUser changes just the access fields while keeping all its revision and rule
        // checks.
        using var dbContext = CreateDbContext();
        var user = dbContext.Users.SingleOrDefault(x => x.Id == userId)
            ?? throw DeletedUser(userId, expectedRevision);

        return UpdateUser(userId, user.IdentityProvider, user.IdentityKey, user.DisplayName, isActive, roleNames, expectedRevision, actingUserId);
    }

    public void DeleteUser(int userId, int expectedRevision)
    {
        using var dbContext = CreateDbContext();
        var user = dbContext.Users.SingleOrDefault(x => x.Id == userId)
            ?? throw DeletedUser(userId, expectedRevision);

        if (user.Revision != expectedRevision)
        {
            throw CreateUserConflictException(user, expectedRevision);
        }

        // Checked before Remove so the query still sees this user; deleting the only active
        // Administrator is refused.
        EnsureDeleteDoesNotRemoveLastActiveAdministrator(dbContext, user);

        dbContext.Users.Remove(user);

        try
        {
            dbContext.SaveChanges();
        }
        catch (DbUpdateConcurrencyException)
        {
            using var reloadedContext = CreateDbContext();
            var current = reloadedContext.Users.SingleOrDefault(x => x.Id == userId)
                ?? throw DeletedUser(userId, expectedRevision);
            throw CreateUserConflictException(current, expectedRevision);
        }
        catch (DbUpdateException ex)
        {
            throw new InvalidOperationException($"User '{user.DisplayName}' cannot be deleted because related data exists.", ex);
        }
    }

    private PersistenceDbContext CreateDbContext()
    {
        return _contextFactory.CreateDbContext();
    }

    private static LocalConcurrencyConflictException DeletedUser(int userId, int expectedRevision)
    {
        // The key is formatted with the invariant culture so the same id always renders the same
        // digits.
        return LocalConcurrencyConflictException.Deleted(
            nameof(UserRecord),
            userId.ToString(CultureInfo.InvariantCulture),
            expectedRevision);
    }

    private static void ValidateIdentity(string identityProvider, string identityKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identityProvider);
        ArgumentException.ThrowIfNullOrWhiteSpace(identityKey);
    }

    /// <summary>
    /// Refuses to change the identity mapping of the acting user's own account.
    /// </summary>
    private static void EnsureCurrentUserIdentityMappingIsUnchanged(
        UserRecord user,
        string normalizedProvider,
        string normalizedKey,
        int? actingUserId)
    {
        // Applies only when the actor edits their own record; other users' identity values may
        // change freely.
        if (!actingUserId.HasValue || actingUserId.Value != user.Id)
        {
            return;
        }

        // Stored values were normalized when written, so this comparison with normalized input
        // detects any real change.
        if (user.IdentityProvider == normalizedProvider && user.IdentityKey == normalizedKey)
        {
            return;
        }

        throw new InvalidOperationException(Resource1.Msg_MultiUserManagementCannotChangeCurrentUserIdentity);
    }

    private static void EnsureActingUserCanCreateUsers(PersistenceDbContext dbContext, int? actingUserId)
    {
        if (!actingUserId.HasValue)
        {
            return;
        }

        if (!IsActiveAdministrator(dbContext, actingUserId.Value))
        {
            throw new InvalidOperationException(Resource1.Msg_MultiUserManagementOnlyAdministratorCanCreateUsers);
        }
    }

    private static void EnsureActingUserCanAssignAdministratorRole(
        PersistenceDbContext dbContext,
        int? actingUserId,
        int? userId,
        IReadOnlyCollection<string> roleNames)
    {
        // Role names arrive normalized but not case-folded, so only the exact string
        // "Administrator" triggers this guard.
        if (!roleNames.Contains("Administrator", StringComparer.Ordinal))
        {
            return;
        }

        if (!actingUserId.HasValue)
        {
            return;
        }

        // A target that already holds Administrator is treated as keeping it, not as a new grant,
        // so any actor may save such a user.
        if (userId.HasValue && UserAlreadyHasRole(dbContext, userId.Value, "Administrator"))
        {
            return;
        }

        if (!IsActiveAdministrator(dbContext, actingUserId.Value))
        {
            throw new InvalidOperationException(Resource1.Msg_MultiUserManagementOnlyAdministratorCanAssignAdministratorRole);
        }
    }

    private static void EnsureActingUserCanAssignRole(
        PersistenceDbContext dbContext,
        int? actingUserId,
        int userId,
        string roleName)
    {
        // Only Administrator grants are guarded.
        if (!string.Equals(roleName, "Administrator", StringComparison.Ordinal))
        {
            return;
        }

        if (!actingUserId.HasValue)
        {
            return;
        }

        if (UserAlreadyHasRole(dbContext, userId, "Administrator"))
        {
            return;
        }

        if (!IsActiveAdministrator(dbContext, actingUserId.Value))
        {
            throw new InvalidOperationException(Resource1.Msg_MultiUserManagementOnlyAdministratorCanAssignAdministratorRole);
        }
    }

    private static bool IsActiveAdministrator(PersistenceDbContext dbContext, int userId)
    {
        // True only when the user exists, is active and holds Administrator; an inactive
        // Administrator counts as false.
        return dbContext.Users.Any(x =>
            x.Id == userId
            && x.IsActive
            && x.UserRoles.Any(role => role.Role.Name == "Administrator"));
    }

    private static bool UserAlreadyHasRole(PersistenceDbContext dbContext, int userId, string roleName)
    {
        return dbContext.UserRoles.Any(x => x.UserId == userId && x.Role.Name == roleName);
    }

    private static string[] NormalizeRoleNames(IReadOnlyCollection<string>? roleNames)
    {
        // Example: [" Viewer", "Viewer", "", "viewer"] gives ["Viewer", "viewer"]: blanks are
        // dropped, values trimmed, and the ordinal distinct keeps case variants apart.
        return (roleNames ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private static void SyncRoles(PersistenceDbContext dbContext, int userId, IReadOnlyCollection<RoleRecord> roles)
    {
        // Materialized first so the add loop below compares against the links as they were before
        // any removal.
        var currentRoles = dbContext.UserRoles
            .Where(x => x.UserId == userId)
            .ToList();
        var targetRoleIds = new HashSet<int>(roles.Select(x => x.Id));

        // Example: current role ids {1, 2} and target {2, 3}: link 1 is removed, link 3 is added,
        // link 2 is left untouched.
        foreach (var current in currentRoles.Where(x => !targetRoleIds.Contains(x.RoleId)))
        {
            dbContext.UserRoles.Remove(current);
        }

        foreach (var role in roles.Where(x => currentRoles.All(existing => existing.RoleId != x.Id)))
        {
            dbContext.UserRoles.Add(new UserRoleRecord
            {
                UserId = userId,
                RoleId = role.Id
            });
        }
    }

    private static void EnsureActiveUserHasRoles(bool isActive, string[] roleNames)
    {
        // Inactive users may have no roles; only an active user with an empty list is rejected.
        if (!isActive || roleNames.Length > 0)
        {
            return;
        }

        throw new InvalidOperationException(Resource1.Msg_MultiUserManagementActiveUserMustHaveRole);
    }

    private static void EnsureActiveAdministratorInvariant(
        PersistenceDbContext dbContext,
        int userId,
        bool isActive,
        string[] roleNames)
    {
        if (isActive && roleNames.Contains("Administrator", StringComparer.Ordinal))
        {
            return;
        }

        var hasOtherActiveAdministrator = dbContext.UserRoles.Any(x =>
            x.UserId != userId
            && x.Role.Name == "Administrator"
            && x.User.IsActive);

        if (!hasOtherActiveAdministrator)
        {
            throw new InvalidOperationException(Resource1.Msg_MultiUserManagementMustHaveActiveAdministrator);
        }
    }

    private static void EnsureDeleteDoesNotRemoveLastActiveAdministrator(PersistenceDbContext dbContext, UserRecord user)
    {
        // An inactive user, or one without Administrator, can be deleted without the count check
        // below.
        var isAdministrator = user.IsActive && dbContext.UserRoles.Any(x =>
            x.UserId == user.Id
            && x.Role.Name == "Administrator");

        if (!isAdministrator)
        {
            return;
        }

        var hasOtherActiveAdministrator = dbContext.UserRoles.Any(x =>
            x.UserId != user.Id
            && x.Role.Name == "Administrator"
            && x.User.IsActive);

        if (!hasOtherActiveAdministrator)
        {
            throw new InvalidOperationException(Resource1.Msg_MultiUserManagementMustHaveActiveAdministrator);
        }
    }

    private static string NormalizeIdentityValue(string value)
        => value.Trim().ToUpperInvariant();

    private static LocalConcurrencyConflictException CreateUserConflictException(UserRecord user, int expectedRevision)
    {
        return new LocalConcurrencyConflictException(
            nameof(UserRecord),
            user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            expectedRevision,
            user.Revision,
            $"User '{user.DisplayName}' was changed by another session.");
    }
}

public sealed class LocalAuditLogRepository
{
    /// <summary>
    /// Each write builds its own context from this string, independently of the access repository's
    /// factory.
    /// </summary>
    private readonly string _connectionString;

    public LocalAuditLogRepository(DatabaseProfileSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _connectionString = SqliteDatabasePathResolver.CreateConnectionString(settings);
    }

    public AuditLogRecord WriteEvent(
        string eventType,
        string? actorIdentityProvider = null,
        string? actorIdentityKey = null,
        string? targetType = null,
        string? targetKey = null,
        string? details = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);

        using var dbContext = CreateDbContext();
        // Blank optional fields are stored as null rather than empty strings, so absence has a
        // single representation.
        var entry = new AuditLogRecord
        {
            EventType = eventType.Trim(),
            ActorIdentityProvider = NormalizeOptional(actorIdentityProvider),
            ActorIdentityKey = NormalizeOptional(actorIdentityKey),
            TargetType = NormalizeOptional(targetType),
            TargetKey = NormalizeOptional(targetKey),
            Details = string.IsNullOrWhiteSpace(details) ? null : details.Trim(),
            CreatedUtc = DateTime.UtcNow
        };

        dbContext.AuditLogs.Add(entry);
        // Each event is saved at once in its own context; entries are not batched.
        dbContext.SaveChanges();
        return entry;
    }

    private PersistenceDbContext CreateDbContext()
    {
        var options = new DbContextOptionsBuilder<PersistenceDbContext>()
            .UseSqlite(_connectionString)
            .Options;

        return new PersistenceDbContext(options);
    }

    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public sealed class LocalDatabaseBackupService
{
    private readonly string _databasePath;

    public LocalDatabaseBackupService(DatabaseProfileSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _databasePath = SqliteDatabasePathResolver.ResolveDatabasePath(settings);
    }

    public string CreateBackup(string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // Relative paths resolve against the process's current directory, and the resolved full
        // path is returned to the caller.
        var fullDestinationPath = Path.GetFullPath(destinationPath.Trim());
        var destinationDirectory = Path.GetDirectoryName(fullDestinationPath);
        // Missing parent folders are created first; a root path has no directory name and skips
        // this step.
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        using var sourceConnection = new SqliteConnection(SqliteDatabasePathResolver.CreateConnectionString(_databasePath));
        using var destinationConnection = new SqliteConnection(SqliteDatabasePathResolver.CreateConnectionString(fullDestinationPath));

        sourceConnection.Open();
        destinationConnection.Open();
        // The SQLite online backup copies the whole source database into the destination
        // connection, replacing what the destination file held.
        sourceConnection.BackupDatabase(destinationConnection);
        return fullDestinationPath;
    }

    public void RestoreBackup(string backupPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);

        var sourcePath = Path.GetFullPath(backupPath.Trim());
        // A missing backup file is reported explicitly before any connection is opened.
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Backup file was not found.", sourcePath);
        }

        var destinationDirectory = Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        using var sourceConnection = new SqliteConnection(SqliteDatabasePathResolver.CreateConnectionString(sourcePath));
        using var destinationConnection = new SqliteConnection(SqliteDatabasePathResolver.CreateConnectionString(_databasePath));

        sourceConnection.Open();
        destinationConnection.Open();
        // The direction is reversed from CreateBackup: the backup file is the source, and the
        // database at the profile path is overwritten.
        sourceConnection.BackupDatabase(destinationConnection);
    }
}
