/*
 * Sets XDG_DATA_HOME to a temporary folder before asking for LocalApplicationData, so the sessions
 * folder the service scans resolves under it. The constructor then fills that folder with four
 * session folders of different shapes. The tests check how GetProjectDirectoriesWithInfoAsync
 * sorts them, and that GenerateSupportFile writes an archive without changing the sessions folder.
 * Dispose restores the variable.
 */
using System.IO.Compression;
using WarpSupportUtility;

namespace WarpSupportUtility.Tests
{
    /// <summary>
    /// The per-user folder the bridge writes its sessions to, laid out under a temporary
    /// LocalApplicationData (XDG_DATA_HOME here). Touches no WPF type.
    /// </summary>
    public sealed class ProjectDirectoryServiceTests : IDisposable
    {
        private readonly string _localAppData = Directory.CreateTempSubdirectory("support-tool-").FullName;
        /// <summary>
        /// Kept so Dispose can restore it; restoring null removes the variable again.
        /// </summary>
        private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _sessions;
        private readonly string _recover = Guid.NewGuid().ToString();
        private readonly string _backup = Guid.NewGuid().ToString();

        public ProjectDirectoryServiceTests()
        {
            // This must happen before GetFolderPath below, which reads the variable to resolve
            // LocalApplicationData.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _localAppData);
            // Where the bridge's ProjectManager keeps one folder per session.
            _sessions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalviRen", "Visual Lighting", "3.0", "Visual Project Manager");

            // Only this session has geometry, a .sav named after its GUID, and metadata with a
            // project name; the scan puts it under recover.
            Write(_recover, "geometry.rwarp", "doc");
            Write(_recover, $"{_recover}.sav", DateTime.UtcNow.ToString("O"));
            Write(_recover, "metadata.txt", $"SessionGuid | {_recover}\nRevitProjectName | Office Level 2\n");
            // Geometry without a .sav: the scan puts this one under backup.
            Write(_backup, "geometry.rwarp", "doc");
            // A GUID folder with no geometry and a folder whose name is not a GUID; neither shows
            // up in the scan.
            Write(Guid.NewGuid().ToString(), "only.sav", "no project data");
            Write("not-a-session", "geometry.rwarp", "doc");
        }

        private void Write(string session, string file, string text)
        {
            Directory.CreateDirectory(Path.Combine(_sessions, session));
            File.WriteAllText(Path.Combine(_sessions, session, file), text);
        }

        [Fact]
        public async Task The_scan_sorts_sessions_into_recover_and_backup_with_their_names()
        {
            var (recover, backup) = await new ProjectDirectoryService().GetProjectDirectoriesWithInfoAsync();

            var recovered = Assert.Single(recover);
            Assert.Equal(_recover, recovered.DirectoryName);
            Assert.EndsWith(" - Office Level 2", recovered.DisplayText);
            var backedUp = Assert.Single(backup);
            Assert.Equal(_backup, backedUp.DirectoryName);
            // With no metadata, the display text ends with the folder name instead.
            Assert.EndsWith(" - " + _backup, backedUp.DisplayText);
        }

        [Fact]
        public void Generate_support_file_archives_the_project_and_leaves_no_stray_folder()
        {
            // Sorted so the before and after listings compare by content, not by the order the
            // file system returns them.
            var foldersBefore = Directory.GetDirectories(_sessions).Order().ToArray();
            string output = Path.Combine(_localAppData, "support", "Support_Office.vproj");

            Assert.True(new ProjectDirectoryService().GenerateSupportFile(_recover, output));

            using (var zip = ZipFile.OpenRead(output))
                Assert.Contains(zip.Entries, e => e.FullName == "geometry.rwarp");
            Assert.Equal(foldersBefore, Directory.GetDirectories(_sessions).Order().ToArray());
            // The session's three files are still there.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(_sessions, _recover)).Length);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            try { Directory.Delete(_localAppData, true); } catch (IOException) { }
        }
    }
}
