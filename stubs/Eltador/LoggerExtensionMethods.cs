// Replacement for the maker's library Eltador (logging helpers): LogException over Microsoft.Extensions.Logging.ILogger.
using Microsoft.Extensions.Logging;

namespace Eltador;

public static class LoggerExtensionMethods
{
    /// <summary>
    /// Logs an exception with its message and stack trace. Without a level, operation cancellations are logged
    /// at Debug level and every other exception at Error level.
    /// </summary>
    public static void LogException(this ILogger logger, Exception exception, string? message = null, LogLevel? levelOverride = null)
    {
        if (logger is null || exception is null)
        {
            return;
        }

        var level = levelOverride ?? (exception is OperationCanceledException ? LogLevel.Debug : LogLevel.Error);
        if (!logger.IsEnabled(level))
        {
            return;
        }

        var text = string.IsNullOrEmpty(message)
            ? $"{exception.GetType().Name}: {exception.Message}"
            : $"{message} ({exception.GetType().Name}: {exception.Message})";
        logger.Log(level, new EventId(0), text, exception, static (state, _) => state);
    }

    /// <summary>Logs an exception at Error level, with its message as the text.</summary>
    public static void LogError(this ILogger logger, Exception exception) =>
        logger.LogException(exception, null, LogLevel.Error);

    extension(ILoggerFactory factory)
    {
        /// <summary>The lowest level at which the loggers of this factory write (None when they write nothing).</summary>
        public LogLevel GlobalLogLevel
        {
            get
            {
                var probe = factory.CreateLogger("GlobalLogLevel");
                for (var level = LogLevel.Trace; level < LogLevel.None; level++)
                {
                    if (probe.IsEnabled(level))
                    {
                        return level;
                    }
                }

                return LogLevel.None;
            }
        }
    }
}
