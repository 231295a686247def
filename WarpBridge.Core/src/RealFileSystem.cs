/*
 * Implements IFileSystem by passing calls straight to System.IO File and Directory. Write, read,
 * copy and listing methods let exceptions reach the caller. Every delete and clear method swallows
 * all exceptions, so a failed delete is silent. ClearDirectory keeps entries whose names match
 * wildcard patterns, through ParseExcludePatterns, ShouldExclude and MatchesPattern.
 */
using System.Text.RegularExpressions;

namespace WarpBridge;

public class RealFileSystem : IFileSystem
{
    public void WriteAllBytes(string path, byte[] bytes)
    {
        File.WriteAllBytes(path, bytes);
    }

    public void WriteAllText(string path, string text)
    {
        File.WriteAllText(path, text);
    }

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public void DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
            // do nothing
        }
    }

    public IEnumerable<string> FileReadLines(string path)
    {
        // File.ReadLines is lazy: the file is opened and read during enumeration, so I/O errors
        // appear there and not at this call.
        return File.ReadLines(path);
    }

    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    public void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    public void DeleteDirectory(string path)
    {
        try
        {
            Directory.Delete(path, true);
        }
        catch (Exception)
        {
            // do nothing
        }
    }

    /// <summary>
    /// A negative ifOlderThanDays deletes every matching subdirectory regardless of age. The
    /// pattern filters only the immediate children of path, and each match is deleted recursively.
    /// </summary>
    public void DeleteSubDirectories(string path, int ifOlderThanDays = -1, string pattern = "*")
    {
        try
        {
            if (!Directory.Exists(path))
                return;

            string[] subDirs = Directory.GetDirectories(path, pattern);
            // Example: with ifOlderThanDays = 7, compareDate is now minus 7 days. A folder created
            // 10 days ago is deleted and one created 3 days ago is kept. With 0, every folder
            // created before this moment is deleted.
            DateTime compareDate = DateTime.Now.AddDays(-ifOlderThanDays);

            foreach (string subDir in subDirs)
                try
                {
                    if (ifOlderThanDays < 0)
                    {
                        Directory.Delete(subDir, true);
                    }
                    else
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(subDir);
                        // CreationTime is local time, matching the local DateTime.Now used for
                        // compareDate.
                        if (dirInfo.CreationTime < compareDate) Directory.Delete(subDir, true);
                    }
                }
                catch (Exception)
                {
                    // do nothing
                }
        }
        catch (Exception)
        {
            // do nothing
        }
    }

    /// <summary>
    /// excludePatterns is a semicolon- or comma-separated list. It is matched against the names of
    /// top-level files and folders only; a kept folder is left whole.
    /// </summary>
    public void ClearDirectory(string path, string excludePatterns = "")
    {
        try
        {
            if (!Directory.Exists(path))
                return;

            DirectoryInfo dirInfo = new DirectoryInfo(path);
            List<string> excludeList = ParseExcludePatterns(excludePatterns);

            // Delete files that don't match exclude patterns
            foreach (FileInfo file in dirInfo.GetFiles())
                try
                {
                    if (!ShouldExclude(file.Name, excludeList)) file.Delete();
                }
                catch (Exception)
                {
                    // do nothing
                }

            // Delete subdirectories that don't match exclude patterns  
            foreach (DirectoryInfo subDir in dirInfo.GetDirectories())
                try
                {
                    if (!ShouldExclude(subDir.Name, excludeList))
                        subDir.Delete(true);
                }
                catch (Exception)
                {
                    // do nothing
                }
        }
        catch (Exception)
        {
            // do nothing
        }
    }

    private static List<string> ParseExcludePatterns(string excludePatterns)
    {
        if (string.IsNullOrWhiteSpace(excludePatterns))
            return new List<string>();

        // Example: "*.log; keep.txt,," splits, trims and drops empty pieces, giving ["*.log",
        // "keep.txt"].
        return excludePatterns.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
    }

    private static bool ShouldExclude(string fileName, List<string> excludePatterns)
    {
        // With no patterns, nothing is excluded and ClearDirectory deletes everything it can.
        if (excludePatterns.Count == 0)
            return false;

        foreach (string pattern in excludePatterns)
            if (MatchesPattern(fileName, pattern))
                return true;

        return false;
    }

    /// <summary>
    /// Regex.Escape turns * and ? into \* and \?, which are then replaced by .* and . so only those
    /// two are wildcards. Example: "*.log" becomes ^.*\.log$, which matches "App.LOG" because of
    /// IgnoreCase but not "app.log.bak".
    /// </summary>
    private static bool MatchesPattern(string fileName, string pattern)
    {
        // Convert shell pattern to regex
        string regexPattern = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";

        try
        {
            // If regex matching throws, the name must equal the pattern exactly, ignoring case.
            return Regex.IsMatch(fileName, regexPattern, RegexOptions.IgnoreCase);
        }
        catch (Exception)
        {
            // If regex fails, fallback to simple string comparison
            return string.Equals(fileName, pattern, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// With overwrite false, File.Copy throws if the destination already exists.
    /// </summary>
    public void CopyFile(string source, string destination, bool overwrite)
    {
        File.Copy(source, destination, overwrite);
    }

    public IEnumerable<string> GetFiles(string path)
    {
        return Directory.GetFiles(path);
    }

    public IEnumerable<string> GetFiles(string path, string pattern)
    {
        return Directory.GetFiles(path, pattern);
    }

    public DateTime GetLastWriteTime(string path)
    {
        return File.GetLastWriteTime(path);
    }
}
