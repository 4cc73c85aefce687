/*
 * Routes every IAppLogger call to exactly one of two sinks, chosen once at construction. The
 * optional Microsoft logger is used when it was supplied; otherwise the required legacy logger is
 * used, so a line is never written to both.
 */
using LanneVio.Abstractions;
using Microsoft.Extensions.Logging;

namespace LanneVio;

/// <summary>
/// IAppLogger over the legacy SC.Module.Logger. Once the host gives a Microsoft logger, lines go
/// there instead, so the shared log file gets each line once.
/// </summary>
public sealed class LegacyLoggerAdapter : IAppLogger
{
    private readonly SC.Module.Logger.Logger _legacy;
    private readonly ILogger<LegacyLoggerAdapter>? _msLogger;

    public LegacyLoggerAdapter(SC.Module.Logger.Logger legacy, ILogger<LegacyLoggerAdapter>? msLogger = null)
    {
        // A null legacy logger throws even when a Microsoft logger is supplied, so the fallback
        // sink is always present.
        _legacy = legacy ?? throw new ArgumentNullException(nameof(legacy));
        _msLogger = msLogger;
    }

    public void LogTrace(string message, params object[] args)
    {
        // Without the Microsoft logger, trace lines go to the legacy logger's debug level.
        if (_msLogger is null) _legacy.LogDebug(message, args); else _msLogger.LogTrace(message, args);
    }

    public void LogDebug(string message, params object[] args)
    {
        if (_msLogger is null) _legacy.LogDebug(message, args); else _msLogger.LogDebug(message, args);
    }

    public void LogInformation(string message, params object[] args)
    {
        if (_msLogger is null) _legacy.LogInformation(message, args); else _msLogger.LogInformation(message, args);
    }

    public void LogWarning(string message, params object[] args)
    {
        if (_msLogger is null) _legacy.LogWarning(message, args); else _msLogger.LogWarning(message, args);
    }

    public void LogError(Exception ex, string message, params object[] args)
    {
        if (_msLogger is null) _legacy.LogError(ex, message, args); else _msLogger.LogError(ex, message, args);
    }

    public void LogCritical(Exception ex, string message, params object[] args)
    {
        // Without the Microsoft logger, critical lines land at the legacy error level and cannot
        // be told apart from errors there.
        if (_msLogger is null) _legacy.LogError(ex, message, args); else _msLogger.LogCritical(ex, message, args);
    }
}
