/*
 * Checks up front that the shared parameter file can be opened for writing, and turns the usual
 * file-access failures into a SharedParameterFileUnavailableException that is logged, when a
 * logger is given, and then thrown.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Extensions.Logging;

namespace Revit.Utilities.Visual;

internal static class SharedParameterFileAccess
{
    internal static void RequireWritable(string filename, ILogger? logger = null)
    {
        // FileMode.Open makes a missing file fail instead of creating one, and the handle is
        // closed at once, so nothing is written.
        try
        {
            using FileStream _ = new(filename, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or ArgumentException or NotSupportedException)
        {
            var error = new SharedParameterFileUnavailableException(
                filename,
                "The file is not writable. It may be read-only, locked, or in an unavailable location.",
                ex);
            logger?.LogError(error, "Shared parameter file is not writable at {Path}", filename);
            throw error;
        }
    }
}
