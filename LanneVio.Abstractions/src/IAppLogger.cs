using System;

namespace LanneVio.Abstractions
{
    /// <summary>
    /// Application logging interface.
    /// </summary>
    public interface IAppLogger
    {
        /// <summary>
        /// Log trace message (detailed event flow)
        /// </summary>
        void LogTrace(string message, params object[] args);

        /// <summary>
        /// Log debug message (development diagnostics)
        /// </summary>
        void LogDebug(string message, params object[] args);

        /// <summary>
        /// Log informational message
        /// </summary>
        void LogInformation(string message, params object[] args);

        /// <summary>
        /// Log warning message
        /// </summary>
        void LogWarning(string message, params object[] args);

        /// <summary>
        /// Log error with exception context
        /// </summary>
        void LogError(Exception ex, string message, params object[] args);

        /// <summary>
        /// Log critical error
        /// </summary>
        void LogCritical(Exception ex, string message, params object[] args);
    }
}
