/*
 * Keeps a per-user trial period as one JSON state stored twice, once as a protected file and once
 * base64-encoded in an external store under a fixed key, and reconciles the two copies on load.
 * The public entry points check platform support and then pass the platform protector and store to
 * internal overloads that take them explicitly. Loading creates a fresh state when neither copy
 * can be read, copies the readable one over when only one can be read, and otherwise merges both
 * so the stricter values win. IsTrialValid judges a loaded state, and TouchLastSeen moves LastSeen
 * forward and writes both copies.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using LanneVio.Platform;
using LanneVio.Shared;


namespace LanneVio.Licensing
{
    /// <summary>
    /// The three values drive the expiry check and the clock-rollback check in IsTrialValid.
    /// </summary>
    public sealed class TrialState
    {
        public DateTime InstalledAt { get; set; }
        public DateOnly ExpiresAt   { get; set; }
        public DateTime LastSeen    { get; set; }
    }

    public static class TrialManager
    {
        /// <summary>
        /// Shared by serialization and deserialization so both copies round-trip with the same
        /// camel-case property names.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented        = false
        };

        /// <summary>
        /// Key under which the external store holds the base64 text of the protected state.
        /// </summary>
        private const string _trialStateName = "TrialState";

        public static TrialState EnsureAndLoadPerUser(string path, int trialDays)
        {
            EnsureSupportedPlatform();
            return EnsureAndLoadPerUser(path, trialDays, PlatformServices.SecretProtector, PlatformServices.StateStore);
        }

        internal static TrialState EnsureAndLoadPerUser(
            string path,
            int trialDays,
            ISecretProtector protector,
            IExternalStateStore stateStore)
        {
            // The path must contain a directory part; creating an existing directory does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Both loaders turn any failure (missing, undecryptable, malformed) into null, so a
            // damaged copy counts as absent and gets overwritten below.
            var fileState = TryLoadProtectedFromFile(path, protector);
            var extState = TryLoadProtectedFromExternalStore(protector, stateStore);

            if (fileState is null && extState is null)
            {
                // With trialDays 14 and a UTC start date D, ExpiresAt is D+14; since IsTrialValid
                // fails only when today > ExpiresAt, the whole of day D+14 is still valid.
                var now = DateTime.UtcNow;
                var today = DateOnly.FromDateTime(now);
                var created = new TrialState
                {
                    InstalledAt = now,
                    ExpiresAt = today.AddDays(trialDays),
                    LastSeen = now
                };

                SaveProtected(path, created, protector);
                SaveProtectedToExternalStore(created, protector, stateStore);
                return created;
            }

            // Only the external copy was readable, so the file is rebuilt from it unchanged.
            if (fileState is null)
            {
                SaveProtected(path, extState!, protector);
                return extState!;
            }

            if (extState is null)
            {
                SaveProtectedToExternalStore(fileState, protector, stateStore);
                return fileState;
            }

            // Restrictive merge: earliest install, earliest expiry, latest seen.
            var merged = MergeRestrictive(fileState, extState);
            // Writes happen only when at least one copy differs from the merged result, so two
            // agreeing copies are not rewritten.
            if (!StatesEqual(fileState, merged) || !StatesEqual(extState, merged))
            {
                SaveProtected(path, merged, protector);
                SaveProtectedToExternalStore(merged, protector, stateStore);
            }

            return merged;
        }

        public static bool IsTrialValid(TrialState state, out string reason)
        {
            var now   = DateTime.UtcNow;
            var today = DateOnly.FromDateTime(now);

            // Rejects a clock that is more than five minutes behind the last recorded use. With
            // LastSeen 12:00, now 11:54 gives 11:59 < 12:00 and fails, while now 11:56 gives 12:01
            // and passes.
            if (now.AddMinutes(5) < state.LastSeen)
            {
                reason = ResourceHelper.R("Trial_Error_ClockBack");
                return false;
            }

            // Compares UTC calendar dates, so expiry takes effect at UTC midnight after ExpiresAt.
            if (today > state.ExpiresAt)
            {
                reason = ResourceHelper.R("Trial_Error_Expired");
                return false;
            }

            // Callers get an empty reason on success and a localized message on failure.
            reason = string.Empty;
            return true;
        }

        public static void TouchLastSeen(string path, TrialState state)
        {
            EnsureSupportedPlatform();
            TouchLastSeen(path, state, PlatformServices.SecretProtector, PlatformServices.StateStore);
        }

        internal static void TouchLastSeen(
            string path,
            TrialState state,
            ISecretProtector protector,
            IExternalStateStore stateStore)
        {
            var now = DateTime.UtcNow;
            // LastSeen only ever moves forward here; when the clock is at or behind it, nothing
            // changes or is written, which keeps the high-water mark the rollback check relies on.
            if (now <= state.LastSeen) return;

            // Mutates the caller's object before saving, so the caller's copy matches what was
            // stored.
            state.LastSeen = now;
            SaveProtected(path, state, protector);
            SaveProtectedToExternalStore(state, protector, stateStore);
        }

        private static void EnsureSupportedPlatform()
        {
            if (!PlatformServices.IsSupported)
            {
                throw new PlatformNotSupportedException(ResourceHelper.R("Trial_Error_PlatformNotSupported"));
            }
        }

        private static void SaveProtected(string path, TrialState state, ISecretProtector protector)
        {
            var protectedBytes = ProtectState(state, protector);
            // Replaces the whole file with the newly protected bytes.
            File.WriteAllBytes(path, protectedBytes);
        }

        private static TrialState? TryLoadProtectedFromFile(string path, ISecretProtector protector)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                return UnprotectState(File.ReadAllBytes(path), protector);
            }
            catch
            {
                return null;
            }
        }

        private static TrialState? TryLoadProtectedFromExternalStore(ISecretProtector protector, IExternalStateStore stateStore)
        {
            try
            {
                var encoded = stateStore.Read(_trialStateName);
                if (string.IsNullOrWhiteSpace(encoded))
                {
                    return null;
                }

                // Invalid base64 throws here and is caught below, so it yields null like a missing
                // entry.
                var protectedBytes = Convert.FromBase64String(encoded);
                return UnprotectState(protectedBytes, protector);
            }
            catch
            {
                return null;
            }
        }

        private static void SaveProtectedToExternalStore(TrialState state, ISecretProtector protector, IExternalStateStore stateStore)
        {
            var protectedBytes = ProtectState(state, protector);
            stateStore.Write(_trialStateName, Convert.ToBase64String(protectedBytes));
        }

        private static byte[] ProtectState(TrialState state, ISecretProtector protector)
        {
            var json = JsonSerializer.Serialize(state, _jsonOpts);
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            return protector.Protect(jsonBytes, null);
        }

        private static TrialState UnprotectState(byte[] protectedBytes, ISecretProtector protector)
        {
            var jsonBytes = protector.Unprotect(protectedBytes, null);
            var json = Encoding.UTF8.GetString(jsonBytes);
            // A JSON literal null becomes an exception, which both loaders catch and map to null.
            return JsonSerializer.Deserialize<TrialState>(json, _jsonOpts)
                ?? throw new InvalidOperationException(ResourceHelper.R("Trial_Error_InvalidState"));
        }

        /// <summary>
        /// Each field is picked independently. For example, a file copy expiring on D+14 and a
        /// store copy expiring on D+10 merge to D+10, together with the earlier install time and
        /// the later LastSeen.
        /// </summary>
        private static TrialState MergeRestrictive(TrialState a, TrialState b)
        {
            var installedAt = a.InstalledAt <= b.InstalledAt ? a.InstalledAt : b.InstalledAt;
            var expiresAt = a.ExpiresAt <= b.ExpiresAt ? a.ExpiresAt : b.ExpiresAt;
            var lastSeen = a.LastSeen >= b.LastSeen ? a.LastSeen : b.LastSeen;

            return new TrialState
            {
                InstalledAt = installedAt,
                ExpiresAt = expiresAt,
                LastSeen = lastSeen
            };
        }

        /// <summary>
        /// Compares field values rather than references, because the merge always returns a new
        /// object.
        /// </summary>
        private static bool StatesEqual(TrialState a, TrialState b)
        {
            return a.InstalledAt == b.InstalledAt
                && a.ExpiresAt == b.ExpiresAt
                && a.LastSeen == b.LastSeen;
        }
    }
}
