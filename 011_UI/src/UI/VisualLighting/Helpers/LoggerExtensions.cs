using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Helpers;

public static class LoggerExtensions
{
    /// <summary>Logs a plain information line.</summary>
    public static void Info(this ILogger logger, string message) => logger.LogInformation("{Message}", message);
}
