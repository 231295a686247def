using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WarpBridge;

namespace WarpSupportUtility
{
    /// <summary>
    /// Scans the per-user project folder for subdirectories whose names parse as GUIDs. A directory
    /// with both .sav and .rwarp files is a recover project. One with .rwarp files only is a backup
    /// project. Directories with other names are skipped, and so are directories with .sav files
    /// but no .rwarp files.
    /// </summary>
    public class ProjectDirectoryService
    {
        private readonly string _userAppDataDirectory;
        private readonly IFileSystem _fileSystem;

        public ProjectDirectoryService()
        {
            // The root is fixed under LocalApplicationData and cannot be overridden. It is the
            // folder the bridge writes its sessions to (ProjectManager's user app data directory).
            _userAppDataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalviRen", "Visual Lighting", "3.0", "Visual Project Manager"
            );
            // Existence checks, file checks and metadata reads go through _fileSystem. The
            // directory listings call Directory.GetDirectories directly, so swapping _fileSystem
            // does not change which directories are found.
            _fileSystem = new RealFileSystem();
        }

        /// <summary>
        /// Gets project directories that contain autosave and project data and directories containing only project data
        /// </summary>
        /// <returns>Tuple containing recover projects (with autosave data) and backup projects (without autosave data)</returns>
        public async Task<(List<string> RecoverProjects, List<string> BackupProjects)> GetProjectDirectoriesAsync()
        {
            // Task.Run moves the blocking file-system scan off the caller's thread.
            return await Task.Run(() =>
            {
                var recoverProjects = GetRecoverProjects();
                var backupProjects = GetBackupProjects();

                return (recoverProjects, backupProjects);
            });
        }

        /// <summary>
        /// Gets project directories with timestamps that contain autosave and project data and directories containing only project data
        /// </summary>
        /// <returns>Tuple containing recover projects (with autosave data) and backup projects (without autosave data)</returns>
        public async Task<(List<ProjectInfo> RecoverProjects, List<ProjectInfo> BackupProjects)> GetProjectDirectoriesWithInfoAsync()
        {
            return await Task.Run(() =>
            {
                // The recover scan runs twice: once here and once inside GetBackupProjectsWithInfo
                // to build the exclusion set. Metadata reads and timestamp walks are repeated each
                // time.
                var recoverProjects = GetRecoverProjectsWithInfo();
                var backupProjects = GetBackupProjectsWithInfo();

                return (recoverProjects, backupProjects);
            });
        }

        /// <summary>
        /// Gets project directories with timestamps that contain autosave and project data
        /// </summary>
        /// <returns>List of project directory names with autosave data and their last modified times</returns>
        private List<ProjectInfo> GetRecoverProjectsWithInfo()
        {
            var projects = new List<ProjectInfo>();

            try
            {
                if (!_fileSystem.DirectoryExists(_userAppDataDirectory))
                {
                    return projects;
                }

                // Guid.TryParse accepts several textual forms, with or without hyphens, braces or
                // parentheses. Any of these counts as a project directory.
                var directoryPaths = Directory.GetDirectories(_userAppDataDirectory)
                    .Where(dir => Guid.TryParse(Path.GetFileName(dir), out _))
                    .ToList();

                foreach (var fullPath in directoryPaths)
                {
                    var dirName = Path.GetFileName(fullPath);
                    if (HasAutosaveData(fullPath))
                    {
                        // The timestamp is the newest write time anywhere in the subtree, so large
                        // projects make this scan slow.
                        var lastModified = GetDirectoryLastModified(fullPath);

                        var projectInfo = new ProjectInfo
                        {
                            DirectoryName = dirName,
                            LastModified = lastModified
                        };

                        // Try to read metadata for Revit project name
                        var metadataPath = Path.Combine(fullPath, "metadata.txt");
                        if (_fileSystem.FileExists(metadataPath))
                        {
                            try
                            {
                                // A failed metadata read drops only the display name; the project
                                // is still listed under its directory name.
                                var metadata = ProjectManager.ReadProjectMetadataFile(metadataPath, _fileSystem);
                                projectInfo.RevitProjectName = metadata.RevitProjectName;
                            }
                            catch (Exception)
                            {
                                // Ignore metadata read errors, just don't include Revit project name
                            }
                        }

                        projects.Add(projectInfo);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors reading directories
            }

            // Also reached after an enumeration error, and then it returns only the projects
            // collected so far. Newest first: entries with DateTime.MinValue sort last.
            return projects.OrderByDescending(x => x.LastModified).ToList();
        }

        /// <summary>
        /// Gets project directories with timestamps that contain only project data
        /// </summary>
        /// <returns>List of GUID directory names containing only project data and their last modified times</returns>
        private List<ProjectInfo> GetBackupProjectsWithInfo()
        {
            var projects = new List<ProjectInfo>();

            try
            {
                if (!_fileSystem.DirectoryExists(_userAppDataDirectory))
                {
                    return projects;
                }

                // Get recover projects to exclude them
                var recoverProjects = GetRecoverProjectsWithInfo();
                // The match is case-insensitive so that GUID directory names differing only in
                // letter case still count as the same project.
                var recoverNames = new HashSet<string>(recoverProjects.Select(p => p.DirectoryName), StringComparer.OrdinalIgnoreCase);

                var directoryPaths = Directory.GetDirectories(_userAppDataDirectory)
                    .Where(dir => Guid.TryParse(Path.GetFileName(dir), out _))
                    .ToList();

                foreach (var fullPath in directoryPaths)
                {
                    var dirName = Path.GetFileName(fullPath);
                    // HasAutosaveData also requires .rwarp files, so every directory with .rwarp
                    // files lands in exactly one of the two lists.
                    if (!recoverNames.Contains(dirName) && HasProjectData(fullPath))
                    {
                        var lastModified = GetDirectoryLastModified(fullPath);

                        var projectInfo = new ProjectInfo
                        {
                            DirectoryName = dirName,
                            LastModified = lastModified
                        };

                        // Try to read metadata for Revit project name
                        var metadataPath = Path.Combine(fullPath, "metadata.txt");
                        if (_fileSystem.FileExists(metadataPath))
                        {
                            try
                            {
                                var metadata = ProjectManager.ReadProjectMetadataFile(metadataPath, _fileSystem);
                                projectInfo.RevitProjectName = metadata.RevitProjectName;
                            }
                            catch (Exception)
                            {
                                // Ignore metadata read errors, just don't include Revit project name
                            }
                        }

                        projects.Add(projectInfo);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors reading directories
            }

            return projects.OrderByDescending(x => x.LastModified).ToList();
        }

        /// <summary>
        /// Gets the last modified time of a directory and its contents
        /// </summary>
        /// <param name="directory">Directory path to check</param>
        /// <returns>Most recent modified time found in directory or its contents</returns>
        private DateTime GetDirectoryLastModified(string directory)
        {
            try
            {
                var dirInfo = new DirectoryInfo(directory);
                
                // Start with the directory's own last write time
                var lastModified = dirInfo.LastWriteTime;

                // Check all files in the directory and subdirectories for more recent modification times
                var files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    if (file.LastWriteTime > lastModified)
                    {
                        lastModified = file.LastWriteTime;
                    }
                }

                return lastModified;
            }
            catch
            {
                // Fall back to creation time if we can't access the directory
                try
                {
                    return new DirectoryInfo(directory).CreationTime;
                }
                catch
                {
                    // MinValue places the project last in the newest-first ordering.
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Gets directories that contain autosave and project data
        /// </summary>
        /// <returns>List of GUID directory names with autosave data</returns>
        private List<string> GetRecoverProjects()
        {
            var projects = new List<string>();

            try
            {
                if (!_fileSystem.DirectoryExists(_userAppDataDirectory))
                {
                    return projects;
                }

                // Get all directories that look like GUIDs
                var directoryPaths = Directory.GetDirectories(_userAppDataDirectory)
                    .Where(dir => Guid.TryParse(Path.GetFileName(dir), out _))
                    .ToList();

                foreach (var fullPath in directoryPaths)
                {
                    var dirName = Path.GetFileName(fullPath);
                    if (HasAutosaveData(fullPath))
                    {
                        projects.Add(dirName);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors reading directories
            }

            // Sorted by name, not by time, unlike the WithInfo variants.
            return projects.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Gets directories that contain only project data
        /// </summary>
        /// <returns>List of GUID directory names containing only project data</returns>
        private List<string> GetBackupProjects()
        {
            var projects = new List<string>();

            try
            {
                if (!_fileSystem.DirectoryExists(_userAppDataDirectory))
                {
                    return projects;
                }

                // Get recover projects to exclude them
                var recoverProjects = GetRecoverProjects();
                var recoverSet = new HashSet<string>(recoverProjects, StringComparer.OrdinalIgnoreCase);

                // Get all directories that look like GUIDs
                var directoryPaths = Directory.GetDirectories(_userAppDataDirectory)
                    .Where(dir => Guid.TryParse(Path.GetFileName(dir), out _))
                    .ToList();

                foreach (var fullPath in directoryPaths)
                {
                    var dirName = Path.GetFileName(fullPath);
                    // Include if it has project data but NOT autosave data
                    if (!recoverSet.Contains(dirName) && HasProjectData(fullPath))
                    {
                        projects.Add(dirName);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors reading directories
            }

            return projects.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Checks if a directory contains autosave and project data (*.sav and *.rwarp files)
        /// </summary>
        /// <param name="directory">Directory path to check</param>
        /// <returns>True if directory contains both .sav and .rwarp files</returns>
        private bool HasAutosaveData(string directory)
        {
            try
            {
                var savFiles = _fileSystem.GetFiles(directory, "*.sav");

                // The .rwarp check runs only when .sav files exist. Any error, including a missing
                // directory, counts as no autosave data.
                return savFiles.Any() && HasProjectData(directory);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a directory contains project data (*.rwarp files)
        /// </summary>
        /// <param name="directory">Directory path to check</param>
        /// <returns>True if directory contains .rwarp files</returns>
        private bool HasProjectData(string directory)
        {
            try
            {
                var rwarpFiles = _fileSystem.GetFiles(directory, "*.rwarp");

                return rwarpFiles.Any();
            }
            catch
            {
                // Any error counts as no project data, so unreadable directories appear in neither
                // list.
                return false;
            }
        }

        /// <summary>
        /// Generates a support file (.vproj) for a specific project
        /// </summary>
        /// <param name="projectGuidString">GUID string of the project to archive</param>
        /// <param name="outputFilePath">Path where the .vproj file should be saved</param>
        /// <returns>True if archiving succeeded, false otherwise</returns>
        public bool GenerateSupportFile(string projectGuidString, string outputFilePath)
        {
            try
            {
                // Parse the GUID string
                if (!Guid.TryParse(projectGuidString, out var projectGuid))
                {
                    throw new ArgumentException("Invalid project GUID format", nameof(projectGuidString));
                }

                // Construct the full project directory path
                var projectDirectoryPath = Path.Combine(_userAppDataDirectory, projectGuidString);

                if (!_fileSystem.DirectoryExists(projectDirectoryPath))
                {
                    throw new DirectoryNotFoundException($"Project directory not found: {projectDirectoryPath}");
                }

                // Create ProjectManager for this project, working in the actual project location
                // (a null directory would make it create a folder of its own first)
                var projectManager = new ProjectManager(projectGuid, _fileSystem, projectDirectoryPath);

                // Archive the project
                bool success = projectManager.ArchiveProject(outputFilePath, projectDirectoryPath);

                return success;
            }
            catch (Exception)
            {
                // Every failure, including an invalid GUID or a missing directory, is reduced to
                // false, and the exception details are discarded here.
                return false;
            }
        }
    }

    /// <summary>
    /// Model class representing project information with directory name and modification time
    /// </summary>
    public class ProjectInfo
    {
        /// <summary>
        /// Directory name (GUID) of the project
        /// </summary>
        public string DirectoryName { get; set; } = string.Empty;

        /// <summary>
        /// Last modified date/time of the project directory or its contents
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Revit project name from metadata (optional)
        /// </summary>
        public string? RevitProjectName { get; set; }

        /// <summary>
        /// Display text showing timestamp and either the Revit project name or the directory name
        /// </summary>
        public string DisplayText
        {
            get
            {
                // A null or empty name falls back to the directory name. Output: the local time in
                // 24-hour yyyy-MM-dd HH:mm:ss form, followed by " - " and the name.
                if (!string.IsNullOrEmpty(RevitProjectName))
                {
                    return $"{LastModified:yyyy-MM-dd HH:mm:ss} - {RevitProjectName}";
                }
                return $"{LastModified:yyyy-MM-dd HH:mm:ss} - {DirectoryName}";
            }
        }

        /// <summary>
        /// String representation of the project info (used for display)
        /// </summary>
        /// <returns>Display text for the project</returns>
        public override string ToString()
        {
            // Kept equal to DisplayText, so controls that ignore DisplayMemberPath show the same
            // text.
            return DisplayText;
        }
    }
}
