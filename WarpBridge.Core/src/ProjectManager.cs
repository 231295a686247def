/*
 * Manages one session's working directory and the two documents it holds. It keeps the current
 * WarpRevitDocument and WarpDesignerDocument, writes debug, metadata and autosave files into the
 * working directory, and packs that directory into a zip project archive or unpacks one back into
 * it. Merging designer results into a Revit document updates material definitions first, then
 * surface assignments. It then compares before and after snapshots in TrackChanges, which stores
 * the change lists and asks the IAuditFlagResetter to reset engine flags. Most file access goes
 * through the injected IFileSystem and is skipped when that is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Serilog;
using Turbolift;
using Turbolift.WarpClasses;

namespace WarpBridge
{
    /// <summary>
    /// One instance serves one process GUID. Every path it builds is rooted in the working
    /// directory, which the constructor creates.
    /// </summary>
    internal class ProjectManager
    {

        #region "Fields"

        //filenames
        private string _userAppDataDirectory =Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviRen", "Visual Lighting", "3.0", "Visual Project Manager");
        /// <summary>
        /// Root for the shared log folders that ArchiveProject collects. The per-user root in the
        /// field above is where default working directories are created.
        /// </summary>
        private string _commonAppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalviRen", "Visual Lighting", "3.0");
        /// <summary>
        /// Set by the constructor before any file method runs. Debug files, metadata, the autosave
        /// file and archive extraction all build their paths from it.
        /// </summary>
        private string _workingDirectory = "";
        #endregion

        #region "Constructors"

        /// <summary>
        /// The field initializers have already run, so _userAppDataDirectory is available here. A
        /// null or whitespace workingDirectory falls back to "&lt;per-user
        /// root&gt;\&lt;processGuid&gt;", so each process gets its own folder. The directory is
        /// then created.
        /// </summary>
        internal ProjectManager(Guid processGuid, IFileSystem fileSystem, string workingDirectory = null)
        {
            _processGuid = processGuid;
            _fileSystem = fileSystem;
            _workingDirectory = string.IsNullOrWhiteSpace(workingDirectory) ?
                Path.Combine(_userAppDataDirectory, _processGuid.ToString()) : workingDirectory;
            // Must follow the assignment above, since it creates whichever path was chosen. With a
            // null file system nothing is created, but the log line still reports "in use" or
            // "created".
            CreateDefaultWorkingDirectory();
        }

        #endregion

        #region "Properties"

        internal Guid ProcessGuid => _processGuid;

        internal IFileSystem FileSystem => _fileSystem;

        internal string WorkingDirectory
        {
            get { return _workingDirectory; }
            // Only changes the path; the new directory is not created here. Later saves,
            // GetAutosaveFilename and OpenArchivedProject read this value at call time, so they
            // follow the new path.
            set { _workingDirectory = value; }
        }

        /// <summary>
        /// Filled by the last comparison in the private TrackChanges, as surface id mapped to new
        /// material id. It is null until the first comparison, and null again when the newer
        /// document holds a surface the older one lacks.
        /// </summary>
        internal Dictionary<Guid, Guid> ChangedSurfaceMaterials => _changedSurfaceMaterials;
        /// <summary>
        /// Ids of materials added, removed or changed in the last comparison; null until the first
        /// comparison runs.
        /// </summary>
        internal List<Guid> ChangedMaterials => _changedMaterials;
        internal string UserAppDataDirectory => _userAppDataDirectory;

        /// <summary>
        /// Setting a document validates its version, runs WarpUtilities.UpdateGuidReferences on it,
        /// diffs it against the current document, and only then stores it.
        /// </summary>
        internal WarpRevitDocument RevitDocument
        {
            get { return _revitDocument; }
            set
            {
                //Validate values as they are updated

                //Major version - no compatibility
                if (!Utilities.IsFileVersionSupported(value?.Metadata.Version))
                {
                    // A rejected version clears the current document instead of keeping the
                    // previous one. This is why OpenArchivedProject returns false for an
                    // unsupported archive.
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Revit document version {value?.Metadata.Version} is unsupported ({Utilities.SupportedFileVersion}), project cannot be loaded");
                    _revitDocument = null;
                    return;
                }

                // TrackChanges must receive the old document, so the field is overwritten last. On
                // the first assignment the old value is null: TrackChanges only logs a warning,
                // and the change lists keep whatever they held before.
                WarpUtilities.UpdateGuidReferences(value);
                TrackChanges(_revitDocument, value);
                _revitDocument = value;
            }
        }
        /// <summary>
        /// Only the version is checked here, with no change tracking. Merging designer data into
        /// the Revit document happens separately in UpdateRevitDocFromDesignerDocument.
        /// </summary>
        internal WarpDesignerDocument DesignerDocument
        {
            get { return _designerDocument; }
            set
            {
                //Validate values as they are updated

                //Major version - no compatibility
                if (!Utilities.IsFileVersionSupported(value?.Version))
                {
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Designer document version {value?.Version} is unsupported ({Utilities.SupportedFileVersion}), project cannot be loaded");
                    _designerDocument = null;
                    return;
                }

                _designerDocument = value;
            }
        }
        /// <summary>
        /// Optional. When it is null, ResetAuditFlags does nothing: change lists are still
        /// recorded, but no engine flags are reset.
        /// </summary>
        internal IAuditFlagResetter AuditFlagResetter
        {
            get => _auditFlagResetter;
            set => _auditFlagResetter = value;
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Existence is checked before the create call so the log can tell a reused folder from a
        /// new one.
        /// </summary>
        private void CreateDefaultWorkingDirectory()
        {
            //create user data directory (if required)
            bool alreadyExisted = _fileSystem?.DirectoryExists(_workingDirectory) ?? false;
            _fileSystem?.CreateDirectory(_workingDirectory);

            Log.Information($"[{Environment.CurrentManagedThreadId}] ProjectManager: Working directory {(alreadyExisted ? "in use" : "created")}: {_workingDirectory}");
        }

        /// <summary>
        /// Does nothing when no Revit document is loaded or testMode is set. saveAsInitial marks
        /// the first save of a session: it skips the autosave marker and writes metadata.txt
        /// instead.
        /// </summary>
        internal void SaveRevitDocumentDebugFiles(bool saveAsInitial = false, bool testMode = false)
        {
            if (RevitDocument != null && !testMode)
            {
                try
                {
                    string filename = "geometry.rwarp";
                    // With a null file system, the null-conditional call skips evaluating its
                    // arguments, so the document is neither serialized nor written.
                    _fileSystem?.WriteAllBytes(Path.Combine(_workingDirectory, filename), RevitDocument.Serialize());
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: WarpRevitDocument saved to working folder");

                    // Autosave stamps the .sav file only for later saves, so the initial save does
                    // not count as an autosave.
                    if (!saveAsInitial)
                    {
                        Autosave();
                    }
                }
                catch (IOException ioEx)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error saving Revit document: {ioEx.Message}");
                }
                catch (UnauthorizedAccessException authEx)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Access denied when saving Revit document: {authEx.Message}");
                }
                catch (Exception ex)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Unexpected error saving Revit document: {ex.Message}");
                }

                // Outside the try block, so the metadata is still written when the geometry write
                // failed.
                if (saveAsInitial)
                {
                    SaveProjectMetadata();
                }
            }
        }

        // Saves the project metadata file.
        private void SaveProjectMetadata()
        {
            // Each line has the form "Key | Value" so that ReadProjectMetadataFile can parse it
            // back. InstalledVisualVersion has no case in the reader and is ignored on read.
            if (RevitDocument != null)
            {
                try
                {
                    string filename = Path.Combine(_workingDirectory, "metadata.txt");

                    var metaSb = new StringBuilder();
                    metaSb.AppendLine($"SessionGuid | {ProcessGuid}");
                    metaSb.AppendLine($"TimestampUtc | {DateTime.UtcNow.ToString("O")}");
                    metaSb.AppendLine($"RevitProjectId | {RevitDocument.Metadata.DocumentCreationGuid}");
                    // This is the ID of the Designer document last merged, taken from
                    // DesignerDocLastUpdate, so the file records which changeset the geometry
                    // includes.
                    metaSb.AppendLine($"DesignerDocumentId | {RevitDocument.DesignerDocLastUpdate}");
                    metaSb.AppendLine($"RevitProjectName | {RevitDocument.Metadata.Title}");
                    metaSb.AppendLine($"InstalledVisualVersion | {Utilities.InstallerVersion()}");

                    // The text is built even without a file system; only the write is skipped.
                    if(_fileSystem != null)
                    {
                        _fileSystem.WriteAllText(filename, metaSb.ToString());
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Project metadata saved successfully.");
                    }
                }
                catch (IOException ioEx)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error saving project metadata: {ioEx.Message}");
                }
                catch (UnauthorizedAccessException authEx)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Access denied when saving project metadata: {authEx.Message}");
                }
                catch (Exception ex)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Unexpected error saving project metadata: {ex.Message}");
                }
            }
        }

        // Reads in and parses the project metadata file.
        internal static ProjectMetadata ReadProjectMetadataFile(string filename, IFileSystem fs)
        {
            // Returns a default ProjectMetadata when fs is null. Missing keys, unknown keys and
            // values that fail to parse leave the matching property at its default.
            var metadata = new ProjectMetadata();
            if (fs != null)
            {
                foreach (var line in fs.FileReadLines(filename))
                {
                    // Expect lines like "Key | Value"
                    var parts = line.Split('|');
                    // Lines without a '|' are skipped.
                    if (parts.Length < 2) continue;
                    var key = parts[0].Trim();
                    // Split cuts at every '|' and only the second part is kept. For example,
                    // "RevitProjectName | A | B" yields "A".
                    var value = parts[1].Trim();

                    // Upper-casing makes keys case-insensitive, so "sessionguid | ..." matches
                    // SESSIONGUID.
                    switch (key.ToUpper())
                    {
                        case "SESSIONGUID":
                            if (Guid.TryParse(value, out Guid sessionGuid))
                                metadata.SessionGuid = sessionGuid;
                            break;
                        case "TIMESTAMPUTC":
                            // SaveProjectMetadata writes the timestamp with the "O" format, ending
                            // in Z. RoundtripKind keeps the result's Kind as Utc instead of
                            // converting it to local time.
                            if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime ts))
                                metadata.TimestampUtc = ts;
                            break;
                        case "REVITPROJECTID":
                            if (Guid.TryParse(value, out Guid revitId))
                                metadata.RevitProjectId = revitId;
                            break;
                        case "DESIGNERDOCUMENTID":
                            if (Guid.TryParse(value, out Guid designerDocId))
                                metadata.DesignerDocumentId = designerDocId;
                            break;
                        case "REVITPROJECTNAME":
                            metadata.RevitProjectName = value;
                            break;
                    }
                }
            }
            return metadata;
        }

        // Writes the autosave file and records the time it was written
        private void Autosave()
        {
            // The lock is static, so autosaves and clears from every instance in the process run
            // one at a time. LastAutosaveTimestamp changes only if the write does not throw. With
            // a null file system the write is skipped and the timestamp is still updated.
            try
            {
                lock (_autosaveLock)
                {
                    string autosaveFile = GetAutosaveFilename();
                    var now = DateTime.UtcNow;
                    _fileSystem?.WriteAllText(autosaveFile, now.ToString("O"));
                    LastAutosaveTimestamp = now;
                }
            }
            catch (IOException ioEx)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error autosaving: {ioEx.Message}");
            }
            catch (UnauthorizedAccessException authEx)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Access denied when autosaving: {authEx.Message}");
            }
            catch (Exception ex)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Unexpected error autosaving: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the same lock as Autosave, so a delete cannot interleave with a write to the same
        /// .sav file.
        /// </summary>
        internal void ClearAutosave()
        {
            try
            {
                lock (_autosaveLock)
                {
                    string autosaveFile = GetAutosaveFilename();
                    _fileSystem?.DeleteFile(autosaveFile);
                }
            }
            catch (IOException ex)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error clearing autosave: {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Access denied when clearing autosave: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Unexpected error clearing autosave: {ex.Message}");
            }
        }

        internal string GetAutosaveFilename()
        {
            // The name is "<working dir>\<processGuid>.sav". Because the working directory is read
            // at call time, changing WorkingDirectory moves the autosave location.
            return Path.Combine(_workingDirectory, $"{_processGuid}.sav");
        }

        /// <summary>
        /// Holds default(DateTime), which is DateTime.MinValue, until the first autosave write
        /// completes. Values are UTC.
        /// </summary>
        internal DateTime LastAutosaveTimestamp { get; private set; }

        ///<summary>
        ///Writes the debug files associated with the WarpDesignerDocument
        ///</summary>
        internal void SaveDesignerDocumentDebugFiles()
        {
            // Writes design.dwarp, then copies the referenced photometry files into the working
            // directory so ArchiveProject's *.ies scan finds them. If the document write throws,
            // the copy is skipped.
            if (DesignerDocument != null)
            {
                try
                {
                    _fileSystem?.WriteAllBytes(Path.Combine(_workingDirectory, "design.dwarp"), DesignerDocument.Serialize());
                    CopyIESFiles(DesignerDocument, _workingDirectory);
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: WarpDesignerDocument saved to working folder");
                }
                catch (IOException ioEx)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error saving designer document: {ioEx.Message}");
                }
                catch (UnauthorizedAccessException authEx)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Access denied when saving designer document: {authEx.Message}");
                }
                catch (Exception ex)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Unexpected error saving designer document: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Tracks changes between two Revit documents
        /// </summary>
        internal void TrackChanges(WarpRevitDocument oldDoc, WarpRevitDocument newDoc)
        {
            // On the first RevitDocument assignment the old document is null, so this returns
            // after a warning and the stored change lists stay as they were.
            if (oldDoc == null || newDoc == null)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Cannot track changes with null Revit documents");
                return;
            }

            Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Tracking changes");

            //Convert to Dictionary
            var oldMaterials = oldDoc.Materials.ToDictionary(m => m.VisualId);
            var oldFaceList = GetFaceList(oldDoc);
            var newMaterials = newDoc.Materials.ToDictionary(m => m.VisualId);
            var newFaceList = GetFaceList(newDoc);

            // Both snapshots are keyed by VisualId. ToDictionary throws ArgumentException on a
            // duplicate id; nothing here catches it, so it reaches the caller of the RevitDocument
            // setter.
            TrackChanges(oldMaterials, oldFaceList, newMaterials, newFaceList);
        }

        /// <summary>
        /// Compares the changes between two sets of materials and the faces that use them to determine what needs to be reprocessed by the engine.
        /// </summary>
        private void TrackChanges(Dictionary<Guid, WarpMaterial> oldMaterials, Dictionary<Guid, Guid> oldFaceList,
            Dictionary<Guid, WarpMaterial> newMaterials, Dictionary<Guid, Guid> newFaceList)
        {
            // Replaces both change lists on every call, so they describe only the latest pair of
            // snapshots.
            Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Comparing changesets");

            //Compare the old material definition and face assignments to the new.  This will determine
            // the engine run requirements
            _changedSurfaceMaterials = GetSurfaceReflectanceChangeList(oldFaceList, newFaceList);
            _changedMaterials = GetMaterialChangeList(oldMaterials, newMaterials);

            // GetMaterialChangeList always returns a list, so this branch runs when a surface in
            // the new snapshot is missing from the old one, and that forces a full reset.
            // Otherwise material changes reset to UpdatingMaterials. Surface-only changes reset no
            // flag; the list is stored and logged. For example, one face moved from material A to
            // B with no material edits gives a surface list of count 1, an empty material list,
            // and no reset.
            if (_changedSurfaceMaterials == null || _changedMaterials == null)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Surface reflectance change list is null, indicating a mismatch between the two documents. Full reprocessing required.");
                ResetAuditFlags(EngineStatusCodes.Preprocessing);
            }
            else if (_changedMaterials != null && _changedMaterials.Count > 0)
            {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Changed materials: {_changedMaterials?.Count ?? 0}");
                ResetAuditFlags(EngineStatusCodes.UpdatingMaterials);
            }

            if (_changedSurfaceMaterials != null && _changedSurfaceMaterials.Count > 0)
            {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Changed surface materials: {_changedSurfaceMaterials.Count}");
            }

            Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Completed changeset comparison");
        }

        /// <summary>
        /// Passes the code to the resetter, or does nothing when none is set.
        /// </summary>
        private void ResetAuditFlags(int engineStatusCode)
        {
            _auditFlagResetter?.ForceResetFlags(engineStatusCode);
        }

        /// <summary>
        /// Copies each existing IES file into newDirectory under its own file name and never
        /// overwrites. If two definitions point to different folders that both hold "a.ies", only
        /// the first is copied. Only IOException is caught here; other exceptions reach
        /// SaveDesignerDocumentDebugFiles.
        /// </summary>
        private void CopyIESFiles(WarpDesignerDocument designerDoc, string newDirectory)
        {
            try
            {
                foreach (var photometryDefinition in designerDoc.PhotometryDefinitions)
                {
                    if (photometryDefinition.IESFilepath != null)
                    {
                        if (_fileSystem?.FileExists(photometryDefinition.IESFilepath) == true)
                        {
                            //File was saved seperately in the visual working files directory
                            var iesFileInfo = new System.IO.FileInfo(photometryDefinition.IESFilepath);
                            string newFilename = System.IO.Path.Combine(newDirectory, iesFileInfo.Name);
                            if (!_fileSystem.FileExists(newFilename))
                            {
                                _fileSystem.CopyFile(iesFileInfo.FullName, newFilename, false);
                            }
                        }
                    }
                }
            }
            catch (IOException ioEx)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Warning: Could not copy IES files: {ioEx.Message}");
            }
        }

        /// <summary>
        /// Returns an empty array when there is no file system, no directory name, or no such
        /// directory. Patterns are tried in order, and the first pattern with any file modified on
        /// the date wins. "*log*" also matches "*.log" names, so it only adds names like
        /// "applog.txt" when no .log file matched. .json files are returned only when neither
        /// earlier pattern found a match.
        /// </summary>
        private string[] GetLogFilesFromDirectoryForDate(string logFileDirectory, DateTime date)
        {
            if (_fileSystem == null || string.IsNullOrWhiteSpace(logFileDirectory))
                return Array.Empty<string>();

            if (!_fileSystem.DirectoryExists(logFileDirectory))
                return Array.Empty<string>();

            try
            {
                // First try with common log file extensions
                foreach (var pattern in new[] { "*.log", "*log*", "*.json" })
                {
                    var files = _fileSystem.GetFiles(logFileDirectory, pattern);
                    var matchingFiles = FindFilesModifiedOnDate(files, date);

                    if (matchingFiles.Length > 0)
                    {
                        return matchingFiles;
                    }
                }

                // No pattern produced a file from that day.
                return Array.Empty<string>();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error accessing log directory {logFileDirectory}: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Only the calendar day is compared, so a file written late in the evening matches a
        /// target taken that morning. _fileSystem is used without a null check; the only caller
        /// returns early when it is null. Files that cannot be read are skipped instead of failing
        /// the whole search.
        /// </summary>
        private string[] FindFilesModifiedOnDate(IEnumerable<string> files, DateTime targetDate)
        {
            if (files == null) return Array.Empty<string>();

            var matchingFiles = new List<string>();

            foreach (var file in files)
            {
                try
                {
                    // Get the file's last modified time
                    var lastModified = _fileSystem.GetLastWriteTime(file);

                    if (lastModified.Date == targetDate.Date)
                    {
                        matchingFiles.Add(file);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Skip files that cannot be accessed
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Could not access {file}: {ex.Message}");
                }
            }

            if(matchingFiles.Count == 0)
            {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: No files modified on the target date.");
            }

            return matchingFiles.ToArray();
        }

        /// <summary>
        /// Each entry is named with the prefix, for example "Bridge_app.log". This keeps logs from
        /// different folders apart when they share a file name.
        /// </summary>
        private void AddLogFilesForDateToZipIfTheyExist(ZipArchive zip, string logFileDirectory, DateTime date, string entryNamePrefix = null)
        {
            if (zip != null && !string.IsNullOrWhiteSpace(logFileDirectory))
            {
                if (Directory.Exists(logFileDirectory))
                {
                    //Gather and add log files for the given directory, using the given date as the "filter"
                    foreach (var logFile in GetLogFilesFromDirectoryForDate(logFileDirectory, date))
                    {
                        AddFileToZipIfItExists(zip, logFile, entryNamePrefix);
                    }
                }
            }
        }

        /// <summary>
        /// Collects *.ies and *.ldt from the working directory, where CopyIESFiles placed copies.
        /// Entries get no prefix, so entry names equal file names.
        /// </summary>
        private void AddPhotometricFilesToZipIfTheyExist(ZipArchive zip, string workingDirectoryPath)
        {
            if (zip != null)
            {
                if (_fileSystem?.DirectoryExists(workingDirectoryPath) == true)
                {
                    //Gather and add IES/LDT files from the given directory, as they're necessary for recalculations
                    foreach (var filterPattern in new[] { "*.ies", "*.ldt" })
                    {
                        string[] iesFilepaths = _fileSystem.GetFiles(workingDirectoryPath, filterPattern).ToArray();
                        if (iesFilepaths != null && iesFilepaths.Length > 0)
                        {
                            foreach (string filepath in iesFilepaths)
                            {
                                AddFileToZipIfItExists(zip, filepath);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The prefix and the file name are joined with "_". Errors are logged per file, so one
        /// unreadable file does not abort the archive being built.
        /// </summary>
        private void AddFileToZipIfItExists(ZipArchive zip, string sourceFilePath, string entryNamePrefix = null)
        {
            if (zip != null && !string.IsNullOrWhiteSpace(sourceFilePath))
            {
                if (_fileSystem?.FileExists(sourceFilePath) == true)
                {
                    string entryName = Path.GetFileName(sourceFilePath);
                    if (!string.IsNullOrWhiteSpace(entryNamePrefix))
                    {
                        entryName = entryNamePrefix + "_" + entryName;
                    }

                    try
                    {
                        AddFileToZipSafe(zip, sourceFilePath, entryName);
                    }
                    catch (IOException ioEx)
                    {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error adding entry to support file: {ioEx.Message}");
                    }
                    catch (UnauthorizedAccessException authEx)
                    {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Access denied when saving support file: {authEx.Message}");
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Unexpected error saving support file: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Opens the source with FileShare.ReadWrite, so files still held open for writing by
        /// another process, such as active logs, can be read. The entry gets whatever bytes exist
        /// at copy time. Exceptions propagate to AddFileToZipIfItExists.
        /// </summary>
        private static void AddFileToZipSafe(ZipArchive archive, string sourceFilePath, string entryName)
        {
            var entry = archive.CreateEntry(entryName);

            // Open source with share flags that allow other apps to write/read meanwhile
            using (var src = new FileStream(
                sourceFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
            using (var dst = entry.Open())
            {
                // Avoid exclusive open; snapshot whatever bytes are readable
                src.CopyTo(dst);
            }
        }

        /// <summary>
        /// Builds the zip as a temporary file in the working directory, then copies it to the
        /// destination with the project extension enforced. Returns true only if every step
        /// completes; the true return is reached only after the copy and cleanup calls succeed.
        /// </summary>
        internal bool ArchiveProject(string archiveFilePath, string workingDirectoryPath)
        {
            string archiveDirectory = Path.GetDirectoryName(archiveFilePath);

            if (_fileSystem != null && !string.IsNullOrWhiteSpace(archiveDirectory))
            {
                try
                {
                    // Zip to a new temp file first for quick save
                    string tempOutputPath = Path.Combine(workingDirectoryPath, $"{Guid.NewGuid()}.{ProjectFileExtension}");
                    // Removes a leftover file of the same name; ZipArchiveMode.Create needs a new
                    // file.
                    if (_fileSystem.FileExists(tempOutputPath))
                    {
                        _fileSystem.DeleteFile(tempOutputPath);
                    }

                    //Log files are filtered by the last write date of the Revit document, or of the working directory if it is missing
                    string revitDocPath = Path.Combine(workingDirectoryPath, "geometry.rwarp");
                    // Logs are filtered by the last write time of geometry.rwarp, falling back to
                    // the working directory's time. This ties the collected logs to the day the
                    // project was last saved.
                    DateTime log_timestamp;
                    if (_fileSystem.FileExists(revitDocPath))
                    {
                        log_timestamp = _fileSystem.GetLastWriteTime(revitDocPath);
                    }
                    else
                    {
                        log_timestamp = _fileSystem.GetLastWriteTime(workingDirectoryPath);
                    }

                    //Visual Project Manager log files
                    string visualProjectLogFiles = System.IO.Path.Combine(_commonAppDataDirectory, "Visual Project Manager");
                    //VisualCalcEngineLog.dat is copied from the working directory
                    string visualCalcEngineFilePath = System.IO.Path.Combine(workingDirectoryPath, "VisualCalcEngineLog.dat");
                    //Visual Designer log files (the Designer writes them under its own company folder)
                    string designerLogFiles = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalrotra Brands", "Visual Lighting", "3.0", "Visual Designer");
                    //Revit Add-on log files
                    string revitAddinLogFiles = System.IO.Path.Combine(_commonAppDataDirectory, "Revit Addin");

                    // Disposing the archive writes its central directory, so the temp file is a
                    // complete zip only after this block. The copy below must come after it.
                    using (var archive = ZipFile.Open(tempOutputPath, ZipArchiveMode.Create))
                    {
                        //append support files (main doc, ies, etc)
                        AddFileToZipIfItExists(archive, revitDocPath);
                        AddFileToZipIfItExists(archive, visualCalcEngineFilePath);
                        AddLogFilesForDateToZipIfTheyExist(archive, visualProjectLogFiles, log_timestamp, "Bridge");
                        AddLogFilesForDateToZipIfTheyExist(archive, designerLogFiles, log_timestamp, "Designer");
                        AddLogFilesForDateToZipIfTheyExist(archive, revitAddinLogFiles, log_timestamp, "RevitAddin");
                        AddPhotometricFilesToZipIfTheyExist(archive, workingDirectoryPath);
                    }

                    // Copy the archive to the final save location after closing
                    _fileSystem.CreateDirectory(archiveDirectory);
                    // A wrong or missing extension is appended, not replaced. "proj.zip" becomes
                    // "proj.zip.vproj", while "proj.VPROJ" is kept because the comparison ignores
                    // case.
                    string extension = Path.GetExtension(archiveFilePath);
                    string destinationFilePath;
                    if (string.IsNullOrEmpty(extension) || !extension.Equals(ProjectFileExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Project filename does not have {ProjectFileExtension} extension, appending {ProjectFileExtension}");
                        destinationFilePath = archiveFilePath + ProjectFileExtension;
                    }
                    else
                    {
                        destinationFilePath = archiveFilePath;
                    }
                    // Overwrites any existing project at the destination; the temp file is removed
                    // afterwards.
                    _fileSystem.CopyFile(tempOutputPath, destinationFilePath, true);
                    if (_fileSystem.FileExists(tempOutputPath))
                    {
                        _fileSystem.DeleteFile(tempOutputPath);
                    }
                    // If an exception is thrown after the zip was created, the method returns
                    // false and the temporary file can remain in the working directory.
                    return true;
                }
                catch (IOException ioEx)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error creating support file: {ioEx.Message}");
                }
                catch (UnauthorizedAccessException authEx)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Access denied when saving support file: {authEx.Message}");
                }
                catch (Exception ex)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Unexpected error saving support file: {ex.Message}");
                }
            }
            // Also reached without throwing when there is no file system, or when the path has no
            // directory part: "proj.vproj" gives an empty directory name.
            return false;
        }

        ///<summary>
        /// Opens the archived project files and sets the Revit Doc internally 
        ///</summary>
        internal bool OpenArchivedProject(string filename)
        {
            // Clear the previous project before opening the new one
            try
            {
                // Clearing first matters because ExtractToDirectory(string) throws IOException
                // when a destination file already exists, so leftovers would abort extraction. A
                // failed clear is only logged, and extraction is still attempted.
                FileSystem?.ClearDirectory(WorkingDirectory);
            }
            catch (Exception ex)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error clearing working directory: {ex.Message}");
            }

            try
            {
                // Extraction errors are logged and not rethrown. The geometry check below still
                // runs on whatever reached the directory.
                using (ZipArchive archive = ZipFile.Open(filename, ZipArchiveMode.Read))
                {
                    //extract archived supporting files to the working directory
                    archive.ExtractToDirectory(WorkingDirectory);
                }
            }
            catch (IOException ioEx)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Error opening support file: {ioEx.Message}");
            }
            catch (UnauthorizedAccessException authEx)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Access denied when opening support file: {authEx.Message}");
            }
            catch (Exception ex)
            {
                Log.Error($"[{Environment.CurrentManagedThreadId}] ProjectManager: Unexpected error opening support file: {ex.Message}");
            }

            //open new
            if (System.IO.File.Exists(System.IO.Path.Combine(WorkingDirectory, "geometry.rwarp")))
            {
                // Goes through the RevitDocument setter, which checks the version, updates GUID
                // references and diffs against the previously loaded document. If the setter
                // rejected the version, RevitDocument is null and this returns false. Exceptions
                // from Deserialize or ReadAllBytes are not caught here.
                RevitDocument = WarpRevitDocument.Deserialize(System.IO.File.ReadAllBytes(System.IO.Path.Combine(WorkingDirectory, "geometry.rwarp")));
                return RevitDocument != null;
            }
            else
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: No geometry.rwarp file found in project.");
                return false;
            }
        }

        ///<summary>
        /// Updates the Revit Document with the results of the Designer document, including new surface material calculations
        ///</summary>
        internal void UpdateRevitDocFromDesignerDocument(WarpRevitDocument revitDoc, WarpDesignerDocument designerDoc)
        {
            // Both documents are required. A designer document whose ID already matches
            // DesignerDocLastUpdate is skipped, so the same changeset is never merged twice.
            if (revitDoc == null)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Cannot update with null Revit document");
                return;
            }

            if (designerDoc == null)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Designer doc is null, nothing to update");
                return;
            }

            // make sure we don't update with the same document twice
            if (revitDoc.DesignerDocLastUpdate == designerDoc.ID)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProjectManager: Revit doc has already been updated with this Designer doc: {designerDoc.ID}");
                return;
            }

            // The order is: snapshot the old state, update material definitions, remap surfaces,
            // snapshot the new state, compare, copy the remaining collections, stamp the ID.
            // Surface remapping relies on the updated material list, and the comparison needs both
            // snapshots.
            Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Updating Revit doc");

            //Deep clone this, because we're about to lose the previous material data, and it's needed for comparison
            var oldMaterials = WarpMaterialDictionary.Deserialize(new WarpMaterialDictionary(revitDoc.Materials).Serialize()).Materials;
            // No clone is needed for faces: the dictionary holds Guid values, which are copied
            // out. Materials, by contrast, are edited in place by UpdateMaterialDefinitions.
            // Without the serialize round-trip above, old and new would be the same objects and no
            // change would ever be detected.
            var oldFaceList = GetFaceList(revitDoc);

            //Update documet's material definitions from Designer
            UpdateMaterialDefinitions(revitDoc, designerDoc);

            //Apply the surface material changes from Designer, must be done after the material definitions have been updated
            UpdateSurfaceMaterials(revitDoc, designerDoc.SurfaceMaterialChanges);

            //After all the data has been copied to the Revit document, we must track the changes
            var newMaterials = revitDoc.Materials.ToDictionary(m => m.VisualId);
            // Taken after both updates, so it reflects the designer's definitions and assignments.
            var newFaceList = GetFaceList(revitDoc);
            // Replaces the stored change lists and may reset engine flags, even when revitDoc is
            // not the document held in RevitDocument.
            TrackChanges(oldMaterials, oldFaceList, newMaterials, newFaceList);

            //Update rest of Revint Doc Information from Designer
            revitDoc.CalcGrids = designerDoc.CalcGrids;
            // These are plain assignments, not merges: whatever revitDoc held in each of these
            // members is replaced by the designer's values.
            revitDoc.Settings = designerDoc.Settings;
            revitDoc.LuminaireDefinitions = designerDoc.LuminaireDefinitions;
            revitDoc.LuminaireInstances = designerDoc.LuminaireInstances;
            revitDoc.PhotometryDefinitions = designerDoc.PhotometryDefinitions;
            revitDoc.AlternateLuminaireDefinitions = designerDoc.AlternateLuminaireDefinitions;
            revitDoc.Arrangements = designerDoc.Arrangements;
            revitDoc.Regions = designerDoc.Regions;
            revitDoc.ActiveScene = designerDoc.ActiveScene;
            revitDoc.SceneDefinitions = designerDoc.SceneDefinitions;

            //Extension data fields
            revitDoc.RevitExtensibleDataBlob = designerDoc.ExtensibleDataBlob;

            //Stamp the Revit document with the Designer's change identity to avoid merging the same changeset more than once
            revitDoc.DesignerDocLastUpdate = designerDoc.ID;

            // The stamp is set, so a second call with the same designer ID returns at the early
            // check.
            Log.Debug($"[{Environment.CurrentManagedThreadId}] ProjectManager: Updating Revit doc complete");
        }

        /// <summary>
        /// Updates the Material definitions in the Revit document based on the Designer document.
        /// </summary>
        private static void UpdateMaterialDefinitions(WarpRevitDocument revitDoc, WarpDesignerDocument designerDoc)
        {
            // The lookup is built before any additions, so materials appended below are not in it.
            // ToDictionary throws on duplicate VisualIds in either document.
            var originalMaterials = revitDoc.Materials.ToDictionary(m => m.VisualId);

            // Handle reflectance values
            foreach (var designerMaterial in designerDoc.Materials)
            {
                if (originalMaterials.TryGetValue(designerMaterial.VisualId, out var revitMaterial))
                {
                    // Material exists in both - update the values
                    if (revitMaterial != null)
                    {
                        // Six properties are copied onto the Revit material object found through
                        // the lookup; VisualId and RevitId are not assigned here.
                        revitMaterial.Reflectance = designerMaterial.Reflectance;
                        revitMaterial.CalculatedReflectance = designerMaterial.CalculatedReflectance;
                        revitMaterial.Transmittance = designerMaterial.Transmittance;
                        revitMaterial.IsImagePreserving = designerMaterial.IsImagePreserving;
                        revitMaterial.Name = designerMaterial.Name;
                        revitMaterial.Color = designerMaterial.Color;
                    }
                }
                else
                {
                    // Not present in the Revit document, add it
                    revitDoc.Materials.Add(designerMaterial);
                }
            }

            //Remove materials from the WarpRevitDocument that no longer exist within the Designer document, except the default material
            var designerMaterials = designerDoc.Materials.ToDictionary(m => m.VisualId);
            // The loop walks backwards so that RemoveAt does not shift the indices still to be
            // visited.
            for (var i = revitDoc.Materials.Count - 1; i >= 0; i--)
            {
                var revitMaterial = revitDoc.Materials[i];
                // The default material is kept even when the designer lacks it, so
                // UpdateActiveMaterial's fallback id still names a material in the list when it
                // was present.
                if (revitMaterial.VisualId.Equals(WarpUtilities.DefaultMaterial.VisualId))
                {
                    continue;
                }

                if (!designerMaterials.ContainsKey(revitMaterial.VisualId))
                {
                    revitDoc.Materials.RemoveAt(i);
                }
            }
        }

        //Walks the differences between the two material dictionaries and returns the ids of materials that were changed, removed or added
        private static List<Guid> GetMaterialChangeList(Dictionary<Guid, WarpMaterial> oldMaterials, Dictionary<Guid, WarpMaterial> newMaterials)
        {
            // Each id appears at most once. The first loop reports materials that changed or were
            // removed, and the second reports materials that were added. For example, old {A,B}
            // and new {B,C} with B unchanged gives [A, C].
            var changedMaterialIds = new List<Guid>();
            foreach (var oldKvp in oldMaterials)
            {
                var materialId = oldKvp.Key;
                if (newMaterials.TryGetValue(materialId, out var newMaterial))
                {
                    //Material was found in the new material collection, check the equality of the reflectance values
                    var oldMaterial = oldKvp.Value;
                    
                    // All three inputs must match. A change in Transmittance alone, such as 0.1 to
                    // 0.2, adds the id.
                    if (oldMaterial.Reflectance == newMaterial.Reflectance &&
                        oldMaterial.Transmittance == newMaterial.Transmittance &&
                        oldMaterial.IsImagePreserving == newMaterial.IsImagePreserving)
                    {
                        // A non-null Reflectance means a fixed value, so CalculatedReflectance is
                        // ignored. When both are null, the calculated values decide: 0.30 and 0.30
                        // means no change, 0.30 and 0.35 adds the id.
                        if (newMaterial.Reflectance != null)
                        {
                            //Static material, no change being made
                            continue;
                        }

                        //Calculated material, check calculated value
                        if (oldMaterial.CalculatedReflectance == newMaterial.CalculatedReflectance)
                        {
                            continue;
                        }
                    }

                    changedMaterialIds.Add(oldMaterial.VisualId);
                }
                else
                {
                    //Material not found on the new collection
                    changedMaterialIds.Add(materialId);
                }
            }

            //Materials that only exist in the new collection
            foreach (var newKvp in newMaterials)
            {
                var materialId = newKvp.Key;
                if (!oldMaterials.ContainsKey(materialId))
                {
                    changedMaterialIds.Add(materialId);
                }
            }
            return changedMaterialIds;
        }

        //Walks the differences between the two surface collections and returns a dictionary of surface id and changed material id.
        // Returns null if a surface of the updated collection is missing from the old one.
        private static Dictionary<Guid, Guid> GetSurfaceReflectanceChangeList(Dictionary<Guid, Guid> oldSurfaces, Dictionary<Guid, Guid> updatedSurfaces)
        {
            // Only the new snapshot is walked, so surfaces removed since the old one are not
            // reported. Example: old {F1:A, F2:B}, new {F1:A, F2:C} gives {F2:C}. A new F3 absent
            // from the old snapshot makes the method return null.
            var changedSurfaces = new Dictionary<Guid, Guid>(updatedSurfaces.Count);
            foreach (var updatedKvp in updatedSurfaces)
            {
                var surfaceId = updatedKvp.Key;
                if (oldSurfaces.TryGetValue(surfaceId, out var oldValue))
                {
                    //Surface still exists. If the material values don't match, record the difference
                    if (oldValue != updatedKvp.Value)
                    {
                        changedSurfaces.Add(surfaceId, updatedKvp.Value);
                    }
                }
                else
                {
                    //Mismatch between the documents. Return null so full reprocessing is required.
                    return null;
                }
            }

            return changedSurfaces;
        }

        private static Dictionary<Guid, Guid> GetFaceList(WarpRevitDocument rDoc)
        {
            // Faces of solids and whole meshes share one map keyed by their Guid. Add throws
            // ArgumentException if the same Guid appears twice anywhere, including across
            // definitions and elements.
            var faceList = new Dictionary<Guid, Guid>();

            //Process element definitions
            foreach (var element in rDoc.ElementDefinitions)
            {
                foreach (var solid in element.Geometries.Solids)
                {
                    foreach (var face in solid.Faces)
                    {
                        faceList.Add(face.Guid, face.ActiveMaterialID);
                    }
                }

                foreach (var mesh in element.Geometries.Meshes)
                {
                    faceList.Add(mesh.Guid, mesh.ActiveMaterialID);
                }
            }

            //Process Building Elements
            foreach (var element in rDoc.Elements)
            {
                foreach (var solid in element.Geometries.Solids)
                {
                    foreach (var face in solid.Faces)
                    {
                        faceList.Add(face.Guid, face.ActiveMaterialID);
                    }
                }

                foreach (var mesh in element.Geometries.Meshes)
                {
                    faceList.Add(mesh.Guid, mesh.ActiveMaterialID);
                }
            }

            return faceList;
        }

        private static void UpdateSurfaceMaterials(WarpRevitDocument rDoc, Dictionary<Guid, Guid> changedSurfaceMaterials)
        {
            if (rDoc == null)
            {
                Log.Information($"[{Environment.CurrentManagedThreadId}] ProjectManager: Cannot update surface materials with null Revit document");
                return;
            }

            //Lookup of Revit native material ids to the material in the Revit document
            var materialsByRevitId = rDoc.Materials
                .Where(m => m.RevitId.HasValue)
                .GroupBy(m => m.RevitId.Value)
                .ToDictionary(g => g.Key, g => g.First().VisualId);

            //Update all the references to an element definition's surface
            foreach (var element in rDoc.ElementDefinitions)
            {
                foreach (var solid in element.Geometries.Solids)
                {
                    foreach (var face in solid.Faces)
                    {
                        // Every face and mesh is reassigned, not only those the designer changed,
                        // so assignments to materials removed above fall back to a surviving
                        // native material or the default.
                        UpdateActiveMaterial(face, changedSurfaceMaterials, materialsByRevitId);
                    }
                }

                foreach (var mesh in element.Geometries.Meshes)
                {
                    UpdateActiveMaterial(mesh, changedSurfaceMaterials, materialsByRevitId);
                }
            }

            //Update all the references to an element's surface
            foreach (var element in rDoc.Elements)
            {
                foreach (var solid in element.Geometries.Solids)
                {
                    foreach (var face in solid.Faces)
                    {
                        UpdateActiveMaterial(face, changedSurfaceMaterials, materialsByRevitId);
                    }
                }

                foreach (var mesh in element.Geometries.Meshes)
                {
                    UpdateActiveMaterial(mesh, changedSurfaceMaterials, materialsByRevitId);
                }
            }
        }

        private static void UpdateActiveMaterial(IWarpEnginePrimitive primitive,
            Dictionary<Guid, Guid> changedSurfaceMaterials, Dictionary<long, Guid> nativeMaterialLookup)
        {
            // Precedence is: the designer's explicit assignment, then the Revit native material if
            // it is still in the document, then the default. A face with RevitMaterialId 42 and no
            // designer entry gets X's VisualId from the lookup above. If 42 is absent, it gets
            // DefaultMaterial.
            if (changedSurfaceMaterials.TryGetValue(primitive.Guid, out var materialId))
            {
                //Surface material was modified
                primitive.ActiveMaterialID = materialId;
            }
            else if (nativeMaterialLookup.TryGetValue(primitive.RevitMaterialId, out var nativeMaterialId))
            {
                //Surface uses a Revit native material present in the Revit document
                primitive.ActiveMaterialID = nativeMaterialId;
            }
            else
            {
                //Not specified by the Revit document and the Revit native material value is no longer present in the Revit document
                primitive.ActiveMaterialID = WarpUtilities.DefaultMaterial.VisualId;
            }
        }

        #endregion

        #region "Fields"

        /// <summary>
        /// The change lists are replaced wholesale by each comparison and exposed read-only through
        /// the properties above.
        /// </summary>
        private Dictionary<Guid, Guid> _changedSurfaceMaterials;
        private List<Guid> _changedMaterials;
        private readonly IFileSystem _fileSystem;
        private Guid _processGuid;
        private IAuditFlagResetter _auditFlagResetter;
        private WarpRevitDocument _revitDocument;
        private WarpDesignerDocument _designerDocument;
        /// <summary>
        /// Static, so it serializes autosave file access across all instances in the process.
        /// </summary>
        private static readonly object _autosaveLock = new object();

        /// <summary>
        /// Includes the leading dot, matching what Path.GetExtension returns for the comparison in
        /// ArchiveProject and giving the suffix that is appended.
        /// </summary>
        private const string ProjectFileExtension = ".vproj";

        #endregion

        /// <summary>
        /// Codes passed to IAuditFlagResetter.ForceResetFlags: Preprocessing after a surface
        /// mismatch, UpdatingMaterials when only materials changed.
        /// </summary>
        private static class EngineStatusCodes
        {
            internal const int Preprocessing = 100;
            internal const int UpdatingMaterials = 180;
        }
    }
}
