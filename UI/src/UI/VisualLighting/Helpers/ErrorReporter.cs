using System;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Helpers;

/// <summary>Logs a failure and shows its title and message to the user through the given sink.</summary>
public sealed class ErrorReporter(Action<string> show, ILogger logger = null)
{
    public void Handle(Exception exception, string title)
    {
        logger?.LogError(exception, "{Title}", title);
        show?.Invoke($"{title}: {exception.Message}");
    }
}
