/*
 * Checks that ProjectManager.ArchiveProject packs a session folder into a .vproj zip, and that
 * OpenArchivedProject unpacks it into another folder and reads its geometry back as a
 * WarpRevitDocument. A second test shows that an archive lacking geometry.rwarp is refused. All
 * folders live under one temporary root, which is deleted on Dispose.
 */
using System.IO.Compression;
using Turbolift.WarpClasses;

namespace WarpBridge.Tests
{
    public sealed class ProjectManagerTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("bridge-project-").FullName;

        [Fact]
        public void A_project_is_archived_and_opened_again()
        {
            string session = Path.Combine(_root, "session");
            // The test writes into the session folder right after construction, so the constructor
            // must create it.
            var saving = new ProjectManager(Guid.NewGuid(), new RealFileSystem(), session);
            var document = new WarpRevitDocument();
            document.Metadata.Title = "Office Level 2";
            File.WriteAllBytes(Path.Combine(session, "geometry.rwarp"), document.Serialize());
            File.WriteAllText(Path.Combine(session, "VisualCalcEngineLog.dat"), "engine log");

            // Without the .vproj extension the archive gets it appended.
            string archive = Path.Combine(_root, "out", "Office");
            Assert.True(saving.ArchiveProject(archive, session));
            using (var zip = ZipFile.OpenRead(archive + ".vproj"))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "geometry.rwarp");
                Assert.Contains(zip.Entries, e => e.FullName == "VisualCalcEngineLog.dat");
            }
            // The temporary zip is not left behind in the session folder.
            Assert.Equal(2, Directory.GetFiles(session).Length);

            string reopened = Path.Combine(_root, "reopened");
            var opening = new ProjectManager(Guid.NewGuid(), new RealFileSystem(), reopened);
            // This file is written before opening; the assertion below shows that opening clears
            // the folder first.
            File.WriteAllText(Path.Combine(reopened, "stale.txt"), "from an earlier project");
            Assert.True(opening.OpenArchivedProject(archive + ".vproj"));
            Assert.Equal("Office Level 2", opening.RevitDocument.Metadata.Title);
            Assert.False(File.Exists(Path.Combine(reopened, "stale.txt")));
        }

        [Fact]
        public void An_archive_without_geometry_does_not_open()
        {
            string empty = Path.Combine(_root, "empty.vproj");
            // An archive with no entries at all.
            using (ZipFile.Open(empty, ZipArchiveMode.Create)) { }
            var manager = new ProjectManager(Guid.NewGuid(), new RealFileSystem(), Path.Combine(_root, "w"));
            Assert.False(manager.OpenArchivedProject(empty));
            // A failed open leaves RevitDocument null.
            Assert.Null(manager.RevitDocument);
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }
}
