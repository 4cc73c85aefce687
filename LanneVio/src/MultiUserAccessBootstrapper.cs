/*
 * Runs at startup to resolve the current Windows identity against a local SQLite user store, if
 * the license enables multi-user mode. The profile is resolved and the repositories are built on
 * every call. A user not yet in the store is created with one role, and inactive or role-less
 * users stop startup with an InvalidOperationException. Audit events go through TryWriteAudit at
 * each outcome, and the shared context holder gets a populated context only after every check has
 * passed.
 */
using LanneVio.Abstractions;
using LanneVio.MyApplication;
using LanneVio.Persistence;
using LanneVio.SharedResources;

namespace LanneVio;

/// <summary>
/// Resolves the Windows login to a local user in an SQLite profile and publishes it through
/// CurrentUserContextHolder.
/// </summary>
public sealed class MultiUserAccessBootstrapper
{
    private readonly AppConfig _config;
    private readonly IAppLogger _logger;
    private readonly IWindowsIdentityProvider _windowsIdentityProvider;
    /// <summary>
    /// This holder is the only state the class changes: InitializeForLicense sets its Context to
    /// null first and assigns a new context only as its last step.
    /// </summary>
    private readonly CurrentUserContextHolder _currentUserContextHolder;

    public MultiUserAccessBootstrapper(
        AppConfig config,
        IAppLogger logger,
        IWindowsIdentityProvider windowsIdentityProvider,
        CurrentUserContextHolder currentUserContextHolder)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _windowsIdentityProvider = windowsIdentityProvider ?? throw new ArgumentNullException(nameof(windowsIdentityProvider));
        _currentUserContextHolder = currentUserContextHolder ?? throw new ArgumentNullException(nameof(currentUserContextHolder));
    }

    public void InitializeForLicense(ILicenseContext license)
    {
        ArgumentNullException.ThrowIfNull(license);

        // Cleared first, so an unlicensed run or any exception below leaves no context from an
        // earlier call.
        _currentUserContextHolder.Context = null;

        // Without the license the method returns before any database or identity access, so the
        // context stays null.
        if (!LicensedFeatures.IsMultiUserFeatureLicensed(license))
        {
            return;
        }

        // Throws if no usable SQLite profile is configured; the context has already been cleared
        // at this point.
        var profile = ResolveDatabaseProfile();
        var repository = new LocalAccessRepository(profile);
        var auditLogRepository = new LocalAuditLogRepository(profile);
        var identity = _windowsIdentityProvider.GetCurrentIdentity();

        // Users are looked up by the pair of identity provider and identity key, not by display
        // name.
        var user = repository.FindUser(identity.IdentityProvider, identity.IdentityKey);

        if (user == null)
        {
            // Only active users are counted. If every existing user is inactive, the new user
            // still becomes Administrator.
            var isFirstUser = repository.ListUsers(activeOnly: true).Count == 0;
            // For example, with two active users already stored, a new login gets StandardUser;
            // with none, it gets Administrator.
            var roleName = isFirstUser ? "Administrator" : "StandardUser";

            _logger.LogInformation(
                "Oppretter lokal flerbruker for Windows-identitet '{IdentityProvider}:{IdentityKey}'.",
                identity.IdentityProvider,
                identity.IdentityKey);

            // New users are created active, so a freshly created user always passes the inactive
            // check below.
            user = repository.CreateUser(
                identity.IdentityProvider,
                identity.IdentityKey,
                identity.DisplayName,
                isActive: true,
                roleNames: new[] { roleName });

            // For auto-creation the actor and the target are the same identity.
            TryWriteAudit(
                auditLogRepository,
                eventType: "multiuser_user_created",
                actorIdentityProvider: identity.IdentityProvider,
                actorIdentityKey: identity.IdentityKey,
                targetType: "User",
                targetKey: identity.IdentityKey,
                details: "Local multi-user user was auto-created during startup.");

            TryWriteAudit(
                auditLogRepository,
                eventType: "multiuser_role_assigned",
                actorIdentityProvider: identity.IdentityProvider,
                actorIdentityKey: identity.IdentityKey,
                targetType: "Role",
                targetKey: roleName,
                details: isFirstUser
                    ? "Administrator role was assigned to the first local multi-user account during startup."
                    : "StandardUser role was assigned to a new local multi-user account during startup.");
        }

        // Denied access is audited before throwing, so a refused startup still leaves a record.
        if (!user.IsActive)
        {
            TryWriteAudit(
                auditLogRepository,
                eventType: "multiuser_access_denied_inactive_user",
                actorIdentityProvider: identity.IdentityProvider,
                actorIdentityKey: identity.IdentityKey,
                targetType: "User",
                targetKey: identity.IdentityKey,
                details: "Startup stopped because the local multi-user account is inactive.");

            // The message is formatted with the identity key using the current culture.
            throw new InvalidOperationException(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource1.Msg_MultiUserUserDisabled,
                    identity.IdentityKey));
        }

        // Roles are read back from the store rather than reusing roleName, so new and existing
        // users take the same path from here on.
        var roleNames = repository.GetRoleNames(identity.IdentityProvider, identity.IdentityKey);

        // An active user with no roles stops startup, and the context stays null.
        if (roleNames.Count == 0)
        {
            throw new InvalidOperationException(Resource1.Msg_MultiUserManagementActiveUserMustHaveRole);
        }

        // For example, roles Administrator and StandardUser give the details "Resolved roles:
        // Administrator, StandardUser".
        TryWriteAudit(
            auditLogRepository,
            eventType: "multiuser_login_succeeded",
            actorIdentityProvider: identity.IdentityProvider,
            actorIdentityKey: identity.IdentityKey,
            targetType: "User",
            targetKey: identity.IdentityKey,
            details: $"Resolved roles: {string.Join(", ", roleNames)}");

        // DisplayName comes from the stored user record, not from the current Windows identity, so
        // for an existing user it may differ from the login's display name.
        _currentUserContextHolder.Context = new CurrentLocalUserContext
        {
            UserId = user.Id,
            IdentityProvider = identity.IdentityProvider,
            IdentityKey = identity.IdentityKey,
            DisplayName = user.DisplayName,
            RoleNames = roleNames
        };
    }

    /// <summary>
    /// Only an enabled profile whose provider is "Sqlite" and whose path is non-blank is accepted.
    /// A missing Database section fails the same way.
    /// </summary>
    private DatabaseProfileSettings ResolveDatabaseProfile()
    {
        // Checked before ResolveEffectiveProfile is called so a missing section gives the
        // configuration message.
        if (_config.Database == null)
        {
            throw new InvalidOperationException(Resource1.Msg_MultiUserDatabaseNotConfigured);
        }

        // When Settings is null, both the profile name and the path override are passed as null.
        var profile = _config.Database.ResolveEffectiveProfile(
            _config.Settings?.ActiveDatabaseProfile,
            databasePathOverride: _config.Settings?.DatabasePath);

        // The provider name is compared case-insensitively, so "sqlite" or "SQLITE" is accepted as
        // well.
        if (!profile.Enabled ||
            !string.Equals(profile.Provider, "Sqlite", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(profile.DatabasePath))
        {
            throw new InvalidOperationException(Resource1.Msg_MultiUserDatabaseNotConfigured);
        }

        return profile;
    }

    /// <summary>
    /// Audit failures never stop startup. Only the exception message is logged, as a warning.
    /// </summary>
    private void TryWriteAudit(
        LocalAuditLogRepository repository,
        string eventType,
        string actorIdentityProvider,
        string actorIdentityKey,
        string targetType,
        string targetKey,
        string details)
    {
        try
        {
            // Each call writes exactly one event; the caller chooses event type, target and
            // details.
            repository.WriteEvent(eventType, actorIdentityProvider, actorIdentityKey, targetType, targetKey, details);
        }
        catch (Exception exception)
        {
            // The warning includes the event type, so a reader of the log can tell which audit
            // record is missing.
            _logger.LogWarning(
                "Kunne ikke skrive audit-hendelse '{EventType}' for flerbrukeroppstart: {Message}",
                eventType,
                exception.Message);
        }
    }
}
