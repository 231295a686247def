/*
 * IOException for a shared parameter file that cannot be used, carrying the configured path and
 * adding an optional reason to a fixed message.
 */
using System;
using System.IO;

namespace Revit.Utilities.Visual;

public sealed class SharedParameterFileUnavailableException : IOException
{
    public SharedParameterFileUnavailableException(string configuredPath)
        : this(configuredPath, null, null)
    {
    }

    public SharedParameterFileUnavailableException(string configuredPath, string? reason, Exception? innerException = null)
        : base(BuildMessage(configuredPath, reason), innerException)
    {
        ConfiguredPath = configuredPath;
    }

    public string ConfiguredPath { get; }

    private static string BuildMessage(string configuredPath, string? reason)
    {
        string message = $"The configured Revit shared parameter file is unavailable: '{configuredPath}'.";
        // A null, empty or whitespace reason leaves only the fixed sentence.
        return string.IsNullOrWhiteSpace(reason) ? message : $"{message} {reason}";
    }
}
