/*
 * Declares file and directory operations behind an interface, so callers depend on an
 * implementation instead of calling System.IO directly.
 */
using System.Collections.Generic;

namespace WarpBridge
{
    /// <summary>
    /// File-system abstraction over the real System.IO use sites.
    /// </summary>
    public interface IFileSystem
    {
        void WriteAllBytes(string path, byte[] bytes);
        void WriteAllText(string path, string text);
        bool FileExists(string path);
        void DeleteFile(string path);
        IEnumerable<string> FileReadLines(string path);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void DeleteDirectory(string path);
        /// <summary>
        /// When omitted, the optional filters default to zero days and the match-all pattern "*".
        /// </summary>
        void DeleteSubDirectories(string path, int ifOlderThanDays = 0, string pattern = "*");
        void ClearDirectory(string path, string excludePatterns = "");
        /// <summary>
        /// The overwrite flag must always be passed, because it has no default.
        /// </summary>
        void CopyFile(string source, string destination, bool overwrite);
        IEnumerable<string> GetFiles(string path);
        IEnumerable<string> GetFiles(string path, string pattern);
        System.DateTime GetLastWriteTime(string path);
    }
}
