using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanneVio.Abstractions;
using LanneVio.Platform;
using LanneVio.Shared;

namespace LanneVio.Licensing;

/// <summary>
/// Loads the licence at start: an installed paid licence file, or else the per-user trial.
/// </summary>
public sealed class LicenseManager : ILicenseManager
{
    private const string _productCode = "LanneVio";
    private const string _verifyRoute = "v1/licenses/verify";

    /// <summary>
    /// Licence files use camelCase names (LicenseFile fixes only "issuedAt").
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _settingsDirectory;
    private readonly ISecretProtector? _protector;
    private readonly IExternalStateStore? _stateStore;

    /// <summary>
    /// Uses the per-user application data folder and the platform's protector and state store.
    /// </summary>
    public LicenseManager()
        : this(Path.Combine(AppDataPaths.GetPlatformDefaultBaseDirectory(), "Cynomex Consulting", "LanneVio"), null, null)
    {
    }

    /// <summary>
    /// Another settings folder and, for the trial state, another protector and store (tests).
    /// </summary>
    public LicenseManager(string settingsDirectory, ISecretProtector? protector, IExternalStateStore? stateStore)
    {
        _settingsDirectory = settingsDirectory;
        _protector = protector;
        _stateStore = stateStore;
    }

    public LicenseLoadResult LoadLicense(int trialDays, LicenseLoadOptions? options = null, string[]? knownModules = null, bool strictModuleNames = false)
    {
        var paidPath = Path.Combine(_settingsDirectory, Filenames.PaidLicenseFileName);
        var trialPath = Path.Combine(_settingsDirectory, Filenames.TrialStateFileName);

        // An installed paid file decides alone; the trial applies only when there is none.
        return File.Exists(paidPath)
            ? LoadPaid(paidPath, trialPath, options, knownModules, strictModuleNames)
            : LoadTrial(paidPath, trialPath, trialDays);
    }

    /// <summary>
    /// Refuses a file that is no LanneVio licence file or fails the checks of loading, and then
    /// leaves the installed file as it was. An installed file is first copied to a time-stamped
    /// .bak beside it.
    /// </summary>
    public LicenseInstallResult InstallPaidLicense(string filePath)
    {
        var file = TryReadLicenseFile(filePath);
        if (file is null)
        {
            return new LicenseInstallResult { Success = false, Error = ResourceHelper.R("License_Error_NotALicenseFile") };
        }

        var refusal = CheckPaidFile(file, null, false);
        if (refusal is not null)
        {
            return new LicenseInstallResult { Success = false, Error = refusal };
        }

        var installedPath = Path.Combine(_settingsDirectory, Filenames.PaidLicenseFileName);
        try
        {
            Directory.CreateDirectory(_settingsDirectory);
            var replacedExisting = File.Exists(installedPath);
            var backupPath = string.Empty;
            var looksLikeDowngrade = false;
            if (replacedExisting)
            {
                var previous = TryReadLicenseFile(installedPath);
                looksLikeDowngrade = previous is not null && file.ValidUntil < previous.ValidUntil;
                backupPath = installedPath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bak";
                File.Copy(installedPath, backupPath, overwrite: true);
            }

            File.Copy(filePath, installedPath, overwrite: true);
            return new LicenseInstallResult
            {
                Success = true,
                InstalledPath = installedPath,
                BackupPath = backupPath,
                ReplacedExisting = replacedExisting,
                LooksLikeDowngrade = looksLikeDowngrade
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LicenseInstallResult { Success = false, Error = ex.Message, InstalledPath = installedPath };
        }
    }

    private LicenseLoadResult LoadTrial(string paidPath, string trialPath, int trialDays)
    {
        try
        {
            var state = _protector is null || _stateStore is null
                ? TrialManager.EnsureAndLoadPerUser(trialPath, trialDays)
                : TrialManager.EnsureAndLoadPerUser(trialPath, trialDays, _protector, _stateStore);

            // An expired trial and a clock set back both end the trial; the reason tells which.
            if (!TrialManager.IsTrialValid(state, out var reason))
            {
                return Result(LicenseStatus.TrialExpired, reason, null, paidPath, trialPath);
            }

            if (_protector is null || _stateStore is null)
                TrialManager.TouchLastSeen(trialPath, state);
            else
                TrialManager.TouchLastSeen(trialPath, state, _protector, _stateStore);

            // A trial includes every module; its limits are applied where the code checks IsTrial.
            var context = new LicenseContext(LicenseType.Trial, string.Empty, string.Empty, state.ExpiresAt, Enum.GetNames(typeof(EnumAppModules)).Where(name => name != nameof(EnumAppModules.None)));
            return Result(LicenseStatus.TrialActive, string.Empty, context, paidPath, trialPath);
        }
        catch (Exception ex)
        {
            return Result(LicenseStatus.TrialCorrupt, ex.Message, null, paidPath, trialPath);
        }
    }

    private static LicenseLoadResult LoadPaid(string paidPath, string trialPath, LicenseLoadOptions? options, string[]? knownModules, bool strictModuleNames)
    {
        var file = TryReadLicenseFile(paidPath);
        if (file is null)
        {
            return Result(LicenseStatus.PaidInvalid, ResourceHelper.R("License_Error_NotALicenseFile"), null, paidPath, trialPath);
        }

        var refusal = CheckPaidFile(file, knownModules, strictModuleNames);
        if (refusal is not null)
        {
            return Result(LicenseStatus.PaidInvalid, refusal, null, paidPath, trialPath);
        }

        var callHome = options?.CallHome;
        if (callHome is not null && callHome.IsEnabled())
        {
            // ObserveOnly only logs a refusal; Enforced refuses the licence with it.
            var failure = VerifyWithServer(file, callHome, options!.ClientVersion, options.Logger);
            if (failure is not null && callHome.Mode == LicenseCallHomeMode.Enforced)
            {
                return Result(failure.Value.Status, failure.Value.Message, null, paidPath, trialPath);
            }
        }

        var context = new LicenseContext((LicenseType)file.LicenseType, file.LicenseId, file.Customer, file.ValidUntil, file.EnabledModules);
        return Result(LicenseStatus.PaidValid, string.Empty, context, paidPath, trialPath);
    }

    /// <summary>
    /// Why a paid file is refused (signature, expiry, a module not known when the names are
    /// strict), or null when it passes.
    /// </summary>
    private static string? CheckPaidFile(LicenseFile file, string[]? knownModules, bool strictModuleNames)
    {
        if (!VerifySignature(file, out var reason))
        {
            return reason;
        }

        if (DateOnly.FromDateTime(DateTime.UtcNow) > file.ValidUntil)
        {
            return Format("License_Error_Expired", file.ValidUntil.ToString("yyyy-MM-dd"));
        }

        var unknownModule = strictModuleNames && knownModules is not null
            ? file.EnabledModules.FirstOrDefault(module => !knownModules.Contains(module, StringComparer.Ordinal))
            : null;
        return unknownModule is null ? null : Format("License_Error_UnknownModule", unknownModule);
    }

    /// <summary>
    /// A paid file must be signed (Alg) with the vendor's private key named by KeyId and verify
    /// against its public key. This source holds no vendor public key, so the check fails for
    /// every file, and the reason says so.
    /// </summary>
    private static bool VerifySignature(LicenseFile file, out string reason)
    {
        reason = Format("License_Error_NoPublicKey", file.KeyId, file.Alg);
        return false;
    }

    /// <summary>
    /// Posts the licence to {BaseUrl}v1/licenses/verify. Returns null when the server accepts it;
    /// a 4xx answer is a refusal, anything else (no answer, 5xx) means the server is unavailable.
    /// </summary>
    private static (LicenseStatus Status, string Message)? VerifyWithServer(LicenseFile file, LicenseCallHomeSettings settings, string? clientVersion, IAppLogger? logger)
    {
        try
        {
            var request = new VerifyLicenseRequest(
                file.LicenseId,
                _productCode,
                InstallationIdStore.LoadOrCreate(settings.InstallationIdFileName),
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))),
                clientVersion ?? string.Empty);
            using var httpClient = new HttpClient
            {
                BaseAddress = new Uri(settings.BaseUrl),
                Timeout = TimeSpan.FromSeconds(Math.Max(1, settings.VerifyTimeoutSeconds))
            };
            using var content = new StringContent(JsonSerializer.Serialize(request, _jsonOptions), Encoding.UTF8, "application/json");
            using var response = httpClient.PostAsync(_verifyRoute, content).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                return null;
            }

            var statusCode = (int)response.StatusCode;
            var message = Format("License_Error_CallHomeStatus", statusCode, response.ReasonPhrase ?? string.Empty);
            logger?.LogWarning("License call-home for {LicenseId} answered {StatusCode}.", file.LicenseId, statusCode);
            return (statusCode is >= 400 and < 500 ? LicenseStatus.PaidCallHomeRejected : LicenseStatus.PaidCallHomeUnavailable, message);
        }
        catch (Exception ex)
        {
            logger?.LogWarning("License call-home for {LicenseId} failed: {Message}", file.LicenseId, ex.Message);
            return (LicenseStatus.PaidCallHomeUnavailable, ex.Message);
        }
    }

    /// <summary>
    /// Null when the file is unreadable or no LanneVio licence: another product, or no licence id
    /// or signature.
    /// </summary>
    private static LicenseFile? TryReadLicenseFile(string path)
    {
        try
        {
            var file = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(path), _jsonOptions);
            return file is not null
                && string.Equals(file.Product, _productCode, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(file.LicenseId)
                && !string.IsNullOrWhiteSpace(file.Signature)
                ? file
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, ResourceHelper.R(key), args);

    private static LicenseLoadResult Result(LicenseStatus status, string message, ILicenseContext? context, string paidPath, string trialPath) =>
        new()
        {
            Status = status,
            Message = message,
            Context = context,
            PaidLicensePath = paidPath,
            TrialStatePath = trialPath
        };
}
