/*
 * Turns each startup event into a single dictionary written to the NDJSON sink. The dictionary
 * holds the event name, a UTC timestamp, the app version, and the licence status, type and trial
 * flag. Both public methods differ only in the event name they pass to Track, which does the
 * enabled check and the error handling.
 */
using LanneVio.Abstractions;
using LanneVio.MyApplication;

namespace LanneVio.Telemetry;

/// <summary>
/// Records the licence check and the app start as local telemetry events, when
/// Settings.TelemetryEnabled is true. A failed write is logged and never stops the start.
/// </summary>
public sealed class StartupTelemetryReporter
{
    private readonly AppConfig _config;
    private readonly NdjsonStartupTelemetrySink _sink;
    private readonly IAppLogger _logger;

    public StartupTelemetryReporter(AppConfig config, NdjsonStartupTelemetrySink sink, IAppLogger logger)
    {
        _config = config;
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void TrackLicenseCheck(string? appVersion, LicenseLoadResult licenseLoad)
        => Track("license_check", appVersion, licenseLoad);

    public void TrackAppStarted(string? appVersion, LicenseLoadResult licenseLoad)
        => Track("app_started", appVersion, licenseLoad);

    private void Track(string eventName, string? appVersion, LicenseLoadResult licenseLoad)
    {
        // Config is not null-checked in the constructor, so a null config or null settings counts
        // as disabled; only an explicit true lets the event through.
        if (_config?.Settings?.TelemetryEnabled != true)
        {
            return;
        }

        try
        {
            // The keys here form the written record. The licence fields become null when
            // licenseLoad or its Context is null, instead of throwing.
            _sink.Write(new Dictionary<string, object?>
            {
                ["event"] = eventName,
                ["timestampUtc"] = DateTime.UtcNow.ToString("o"),
                ["appVersion"] = appVersion,
                ["licenseStatus"] = licenseLoad?.Status.ToString(),
                ["licenseType"] = licenseLoad?.Context?.LicenseTypeName,
                ["isTrial"] = licenseLoad?.Context?.IsTrial
            });
        }
        catch (Exception ex)
        {
            // Only the exception message is logged and the method returns normally, so a failing
            // sink never reaches the caller.
            _logger.LogWarning("Startup telemetry could not be written: {Message}", ex.Message);
        }
    }
}
