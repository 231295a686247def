/*
 * Finds an existing family template file by building an ordered, de-duplicated list of directories
 * and testing each requested file name in each one. The configured path is treated as a directory
 * root. Its parent and the stock "Family Templates" folder for the given version follow, and each
 * root is probed first as is and then with locale sub-folders appended. The first match wins, so
 * directory order outranks file-name order. Path errors during combination drop only that
 * candidate. If nothing matches, a FamilyTemplateNotFoundException carrying the probed list is
 * logged and thrown.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace Revit.Utilities.Revit;

/// <summary>
/// Resolves a family template document on disk, falling back to the standard Revit stock templates
/// folder when the configured manifest path no longer exists (e.g. after a Revit upgrade changes
/// the installation directory).
/// </summary>
public static class FamilyTemplateLocator
{
    private const string TemplatesFolderName = "Family Templates";
    /// <summary>
    /// These are probed under every root, after the root itself and in this order, so an
    /// English-Imperial copy wins over one in English.
    /// </summary>
    private static readonly string[] LocaleFolders = ["English-Imperial", "English_I", "English"];

    /// <summary>
    /// Returns an existing template path for the requested file name, never returning a partially
    /// resolved path. Probes the configured document's folder, its parent, each candidate locale
    /// sub-folder of those, and finally the standard stock templates folder for the running Revit
    /// version. Throws when nothing usable is found.
    /// </summary>
    public static string ResolveRequired(
        string configuredTemplatePath,
        string revitVersionNumber,
        IReadOnlyList<string> candidateFileNames,
        ILogger? logger = null)
    {
        // Blank or whitespace names are dropped before probing; a null list or one holding only
        // blanks throws ArgumentException below.
        var requestedNames = candidateFileNames?.Where(fileName => !string.IsNullOrWhiteSpace(fileName)).ToArray();
        if (requestedNames == null || requestedNames.Length == 0)
        {
            throw new ArgumentException("At least one template file name is required.", nameof(candidateFileNames));
        }

        var probeDirectories = GetProbeDirectories(configuredTemplatePath, revitVersionNumber);

        // Directories form the outer loop: with names ["A.rft", "B.rft"], B.rft in the configured
        // folder is returned before A.rft in the parent folder.
        foreach (var directory in probeDirectories)
        {
            foreach (var fileName in requestedNames)
            {
                // A null candidate means the combination was unusable, for example a name with
                // invalid path characters, so that pair is skipped instead of aborting the search.
                var candidate = TryCombine(directory, fileName, logger);
                if (candidate != null && File.Exists(candidate))
                {
                    logger?.LogDebug("Resolved family template to {Path}", candidate);
                    return candidate;
                }
            }
        }

        var error = new FamilyTemplateNotFoundException(configuredTemplatePath, requestedNames, probeDirectories);
        logger?.LogError(error, "Required Revit family template could not be resolved");
        throw error;
    }

    private static List<string> GetProbeDirectories(string configuredTemplatePath, string revitVersionNumber)
    {
        var directories = new List<string>();
        // Case-insensitive so overlapping roots collapse: for a configured path of X\English, the
        // parent X yields X\English again, which would otherwise be probed and reported twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddRootWithLocales(directories, seen, configuredTemplatePath);
        AddRootWithLocales(directories, seen, TryGetParent(configuredTemplatePath));
        // Null or blank roots, such as a missing version or a path with no parent, are skipped
        // inside AddRootWithLocales, so they only shorten the list.
        AddRootWithLocales(directories, seen, TryGetStockTemplatesRoot(revitVersionNumber));

        return directories;
    }

    private static void AddRootWithLocales(List<string> directories, HashSet<string> seen, string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }

        Add(directories, seen, root);
        foreach (var locale in LocaleFolders)
        {
            Add(directories, seen, TryCombine(root, locale, logger: null));
        }
    }

    private static void Add(List<string> directories, HashSet<string> seen, string? directory)
    {
        if (directory != null && seen.Add(directory))
        {
            directories.Add(directory);
        }
    }

    private static string? TryGetStockTemplatesRoot(string? revitVersionNumber)
    {
        if (string.IsNullOrWhiteSpace(revitVersionNumber))
        {
            return null;
        }

        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrEmpty(commonAppData))
        {
            return null;
        }

        // For example, version "2024" gives <CommonApplicationData>\Autodesk\RVT 2024\Family
        // Templates.
        return TryCombine(commonAppData, Path.Combine("Autodesk", $"RVT {revitVersionNumber}", TemplatesFolderName), logger: null);
    }

    private static string? TryGetParent(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // Directory.GetParent on "C:\T\" returns "C:\T" itself, so the trailing separator is
            // trimmed first to get "C:\"; a drive root has no parent and gives null.
            return Directory.GetParent(path.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static string? TryCombine(string directory, string relative, ILogger? logger)
    {
        try
        {
            // GetFullPath normalises ".." segments and resolves relative roots against the current
            // directory, so the seen set compares normalised forms.
            return Path.GetFullPath(Path.Combine(directory, relative));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            logger?.LogDebug(ex, "Skipped unusable template path '{Directory}'", directory);
            return null;
        }
    }
}
