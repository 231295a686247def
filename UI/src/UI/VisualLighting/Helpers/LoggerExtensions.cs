using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Helpers;

public static class LoggerExtensions
{
    /// <summary>Logs a plain information line.</summary>
    public static void Info(this ILogger logger, string message) => logger.LogInformation("{Message}", message);

    /// <summary>Logs <paramref name="message"/> as an error when it starts with "ERROR", as a warning with "WARN", else as debug; nothing without a logger.</summary>
    public static void LogGeneric(this ILogger? logger, string message)
    {
        if (logger == null || message == null)
            return;
        var text = message.TrimEnd('\n', '\r');
        if (text.StartsWith("ERROR", System.StringComparison.Ordinal))
            logger.LogError("{Message}", text);
        else if (text.StartsWith("WARN", System.StringComparison.Ordinal))
            logger.LogWarning("{Message}", text);
        else
            logger.LogDebug("{Message}", text);
    }
}
