/*
 * Checks that a shared parameter file can be opened for writing before it is used. Any failure to
 * open it becomes a SharedParameterFileUnavailableException that wraps the original error, is
 * logged when a logger is given, and is thrown.
 */
using System.IO;
using System.Security;
using Microsoft.Extensions.Logging;

namespace Revit.Utilities.Visual;

internal static class SharedParameterFileAccess
{
    internal static void RequireWritable(string filename, ILogger logger = null)
    {
        try
        {
            using FileStream stream = new(filename, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or SecurityException or ArgumentException or NotSupportedException)
        {
            SharedParameterFileUnavailableException writable = new(
                filename,
                "The file is not writable. It may be read-only, locked, or in an unavailable location.",
                exception);
            logger?.LogError(writable, "Shared parameter file is not writable at {Path}", filename);
            throw writable;
        }
    }
}
