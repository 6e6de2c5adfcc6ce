// Replacement for the maker's library Eltador.Logging: the same LogException helpers, for files that import them from Eltador.Logging.
using Microsoft.Extensions.Logging;

namespace Eltador.Logging;

public static class LoggerExtensionMethods
{
    public static void LogException(this ILogger logger, Exception exception, string? message = null, LogLevel? levelOverride = null) =>
        Eltador.LoggerExtensionMethods.LogException(logger, exception, message, levelOverride);
}
