/*
 * Tests the project stores (an in-memory store, a file-backed SQLite store and a second SQLite
 * store) and the pieces around them: a migration's SQL, the disk-backed and size-limited undo
 * stacks, and saving a project to a file. Most tests route their edits through Commit, which fills
 * one EntityChange and hands it to CommitChange. AddChangeRemoveUndoRedo runs the same add,
 * rename, remove, undo and redo sequence on any IProjectData, so the in-memory and SQLite stores
 * are held to identical expectations. Drawing entities are created under the shared drawingId and
 * read back with GetDrawingEntities.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using Infrastructure.IO;
using Infrastructure.Migrations;
using Infrastructure.Persistance;
using Infrastructure.Persistance.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ProtoBuf.Meta;

namespace Infrastructure.Tests;

public class ProjectStoreTests
{
    /// <summary>
    /// One drawing id is shared by every test in the class, so drawing entities are always queried
    /// through this same key.
    /// </summary>
    static readonly Guid drawingId = Guid.NewGuid();

    /// <summary>
    /// The label becomes the name of the undo step that PreviewUndo and PreviewRedo report later.
    /// The caller's lambda only tracks entities, and nothing reaches the store until CommitChange
    /// runs.
    /// </summary>
    static IEntityChange Commit(IProjectData project, string label, Action<EntityChange> track)
    {
        var change = new EntityChange(label);
        track(change);
        return project.CommitChange(change);
    }

    /// <summary>
    /// Adds a level and a line, renames the level, removes the line, then walks the history back
    /// to the start and forward again, checking the stored state at each step.
    /// </summary>
    static (Guid levelId, Guid lineId) AddChangeRemoveUndoRedo(IProjectData project)
    {
        var level = new Level("L1", 0);
        var line = new Polyline3([new XYZ(0, 0, 0), new XYZ(1, 0, 0)], drawingId);

        // Both entities go into one change, so they form a single undo step, and the third Undo
        // below removes them together.
        Commit(project, "add", c => { c.TrackAdded(level); c.TrackAdded(line); });
        Assert.Equal("L1", project.GetEntity<Level>(level.Id).Name);
        Assert.Single(project.GetDrawingEntities(drawingId));

        // The level object is changed in place before it is tracked. The store must hold the
        // renamed state after the commit and the earlier state after an undo.
        level.Name = "L2";
        Commit(project, "rename", c => c.TrackChanged(level));
        Assert.Equal("L2", project.GetEntity<Level>(level.Id).Name);

        Commit(project, "remove", c => c.TrackRemoved(line));
        Assert.Null(project.GetEntity(line.Id));
        // PreviewUndo lists the newest step first.
        Assert.Equal(["remove", "rename", "add"], project.PreviewUndo());

        // Undo reverses one step at a time: the first undo brings back the removed line, the
        // second restores the name "L1", and the third removes both added entities.
        project.Undo();
        Assert.IsType<Polyline3>(project.GetEntity(line.Id));
        project.Undo();
        Assert.Equal("L1", project.GetEntity<Level>(level.Id).Name);
        project.Undo();
        Assert.Null(project.GetEntity(level.Id));
        Assert.Empty(project.GetDrawingEntities(drawingId));
        Assert.Empty(project.PreviewUndo());
        // PreviewRedo lists the step that will be redone next first, which is the reverse of
        // PreviewUndo's order.
        Assert.Equal(["add", "rename", "remove"], project.PreviewRedo());

        // A count of 3 replays all three steps in one call, ending in the same state as before the
        // undos.
        project.Redo(3);
        Assert.Equal("L2", project.GetEntity<Level>(level.Id).Name);
        Assert.Null(project.GetEntity(line.Id));
        Assert.Empty(project.PreviewRedo());

        return (level.Id, line.Id);
    }

    [Fact]
    public void InMemory_AddChangeRemove_UndoRedo()
    {
        AddChangeRemoveUndoRedo(new InMemory());
    }

    [Fact]
    public void InSqlite_AddChangeRemove_UndoRedo_KeptInTheFile()
    {
        // Each run gets a fresh temporary directory, so no earlier database file is reused.
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "project.db");
            Guid levelId;
            // The first instance is disposed before the file is opened again, so the second
            // instance can only see what was written to disk.
            using (var project = new InSqlite(path))
            {
                (levelId, _) = AddChangeRemoveUndoRedo(project);
            }

            // Entities and the undo history are read back from the file by a new instance.
            using (var reopened = new InSqlite(path))
            {
                Assert.Equal("L2", reopened.GetEntity<Level>(levelId).Name);
                Assert.Equal(["remove", "rename", "add"], reopened.PreviewUndo());
                // The history loaded from the file is complete enough to undo all the way back to
                // before "add".
                reopened.Undo(3);
                Assert.Null(reopened.GetEntity(levelId));
            }
        }
        finally
        {
            // Pooled SQLite connections can keep the database file open, so the pools are cleared
            // before the directory is deleted.
            SqliteConnection.ClearAllPools();
            dir.Delete(true);
        }
    }

    [Fact]
    public void InSqlite_DrawingLoad_AttachesTheWebOfAnArrangedProductWithoutSymbol()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            using var project = new InSqlite(Path.Combine(dir.FullName, "project.db"));
            var web = new BlockDefinition(drawingId) { Name = "web" };
            // The source product has no BlockDefinition but does have a photometric web. Loading
            // the drawing must still attach that web to the arrangement's source.
            var arrangement = new Arrangement(null, drawingId)
            {
                Source = new ProductInsert(drawingId) { BlockDefinition = null, PhotometricWeb = web },
            };
            Commit(project, "add", c => c.TrackAdded(arrangement));

            var loaded = Assert.Single(project.GetDrawingEntities(drawingId).OfType<Arrangement>());

            Assert.Equal("web", Assert.IsType<ProductInsert>(loaded.Source).PhotometricWeb?.Name);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            dir.Delete(true);
        }
    }

    [Fact]
    public void NonUndoableCommit_ClearsUndoHistory()
    {
        // The in-memory store is enough here, because only the effect on the undo history is
        // checked.
        var project = new InMemory();
        Commit(project, "add", c => c.TrackAdded(new Level("L1", 0)));
        // A change marked as not undoable is still applied, so both levels exist afterwards.
        // Committing it also clears the earlier "add" step from the history.
        var load = new EntityChange("load") { IsUndoable = false };
        load.TrackAdded(new Level("L2", 3));
        project.CommitChange(load);

        Assert.Empty(project.PreviewUndo());
        Assert.Equal(2, project.GetEntityType<Level>().Count());
    }

    [Fact]
    public void SqLite_CreatesItsSchema()
    {
        // The test reads the schema from WarpFile.db in the application base directory, the file
        // this store is expected to create when it is constructed.
        var project = new SqLite();

        using var connection = new SqliteConnection("Data Source=" + Path.Combine(AppContext.BaseDirectory, "WarpFile.db"));
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        var tables = new List<string>();
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                tables.Add(reader.GetString(0));

        Assert.Contains("Drawings", tables);
        Assert.Contains("BlockDefinitions", tables);
        Assert.Contains("Materials", tables);
    }

    [Fact]
    public void SerializeCalcPoints_CopiesTheStoredPointsIntoTheGridColumn()
    {
        // The same protobuf type model is used to write the locations and to read the migrated
        // point arrays, so both sides agree on the binary layout.
        var model = ProjectDataContext.DefineMetaInfo(RuntimeTypeModel.Create());
        // A ":memory:" database lives only as long as its connection, so this one connection stays
        // open for the whole test.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        // The tables are built in their shape before the migration. Grid "a" gets two points and
        // grid "b" gets none. Point "p2" is inserted first, and the expected result lists its
        // location (1, 2) first, even though "p1" sorts before it by Id.
        command.CommandText = "CREATE TABLE CalcGrids (Id TEXT PRIMARY KEY); INSERT INTO CalcGrids VALUES ('a'), ('b');"
            + "CREATE TABLE CalcPoints (Id TEXT PRIMARY KEY, CalcGridId TEXT, Location BLOB NOT NULL, Value REAL NOT NULL);"
            + "INSERT INTO CalcPoints VALUES ('p2', 'a', $l1, 5), ('p1', 'a', $l2, 6);";
        command.Parameters.AddWithValue("$l1", ProtobufHelper<XYZ>.ToByteArray(new XYZ(1, 2, 3), model));
        command.Parameters.AddWithValue("$l2", ProtobufHelper<XYZ>.ToByteArray(new XYZ(0, -4, 0), model));
        command.ExecuteNonQuery();

        using var context = new ProjectDataContext();
        // EF's SQL generator turns the migration's UpOperations into commands for the context's
        // provider. These commands run directly on the test connection rather than through a
        // migrator.
        foreach (var sql in context.GetService<IMigrationsSqlGenerator>().Generate(new SerializeCalcPoints().UpOperations))
        {
            command.CommandText = sql.CommandText;
            command.ExecuteNonQuery();
        }

        // Ordering by Id puts grid "a" on the first row and grid "b" on the second.
        command.CommandText = "SELECT CalcPoints FROM CalcGrids ORDER BY Id";
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        var points = ProtobufHelper<DomainData.Calc.Point[]>.ByteToObject((byte[])reader[0], model);
        Assert.Equal([(1.0, 2.0), (0.0, -4.0)], points.Select(p => (p.Location.X, p.Location.Y)));
        Assert.True(reader.Read());
        // A grid without points still gets a blob in its CalcPoints column, and that blob reads
        // back as an empty array.
        Assert.Empty(ProtobufHelper<DomainData.Calc.Point[]>.ByteToObject((byte[])reader[0], model));
    }

    [Fact]
    public void SqLite_AddOfAStoredId_OverwritesIt()
    {
        var project = new SqLite();
        var line = new Polyline3([new XYZ(0, 0, 0), new XYZ(1, 0, 0)], drawingId);
        Commit(project, "add", c => c.TrackAdded(line));
        line.Vertices = [new XYZ(0, 0, 0), new XYZ(2, 0, 0)];
        Commit(project, "change", c => c.TrackChanged(line));

        line.Vertices = [new XYZ(0, 0, 0), new XYZ(3, 0, 0)];
        // Adding an entity whose Id is already stored replaces the stored copy instead of creating
        // a second one. The vertex X of 3 and the single drawing entity both show this.
        Commit(project, "add again", c => c.TrackAdded(line));

        Assert.Equal(3, project.GetEntity<Polyline3>(line.Id).Vertices[1].X);
        Assert.Single(project.GetDrawingEntities(drawingId));
    }

    [Fact]
    public void DiskBackedUndoStack_KeepsNewestItems_WithTheirEntities()
    {
        // With a capacity of 2, pushing "a", "b" and "c" drops "a". The kept items must come back
        // with the entities tracked in their Undo changes.
        using var stack = new DiskBackedUndoStack(2);
        foreach (var name in new[] { "a", "b", "c" })
        {
            var item = new UndoItem { Name = name };
            item.Undo.TrackAdded(new Level(name, 1));
            stack.Push(item);
        }

        Assert.Equal(2, stack.Count);
        var top = stack.Pop();
        Assert.Equal("c", top.Name);
        Assert.Equal("c", Assert.IsType<Level>(Assert.Single(top.Undo.GetAdded())).Name);
        Assert.Equal("b", stack.Pop().Name);
        // Popping from an empty stack throws InvalidOperationException rather than returning null.
        Assert.Throws<InvalidOperationException>(() => stack.Pop());
    }

    [Fact]
    public void DiskBackedUndoStack_InACallerDirectory_LeavesOtherFilesOnDispose()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var other = Path.Combine(directory, "other.txt");
        File.WriteAllText(other, "kept");
        try
        {
            // When the caller supplies the directory, disposing the stack removes only its own
            // files, and a file it did not create stays.
            using (var stack = new DiskBackedUndoStack(2, directory))
                stack.Push(new UndoItem { Name = "a" });

            Assert.Equal(["other.txt"], Directory.GetFiles(directory).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void LimitedStack_DropsOldestWhenFull()
    {
        // Once the stack is full, a push drops the oldest item. ToArray lists items from top to
        // bottom.
        var stack = new LimitedStack<int>(2);
        stack.Push(1);
        stack.Push(2);
        stack.Push(3);

        Assert.Equal([3, 2], stack.ToArray());
        Assert.Equal(3, stack.Pop());
        Assert.Equal(2, stack.Pop());
        Assert.Equal(0, stack.Count);
    }

    [Fact]
    public void ProjectFileMemory_SavesAndOpensTheProject()
    {
        // A unique file name keeps parallel or repeated runs apart.
        var path = Path.Combine(Path.GetTempPath(), $"project_{Guid.NewGuid()}.bin");
        try
        {
            var project = new InMemory();
            var level = new Level("L1", 2.5);
            var line = new Polyline3([new XYZ(0, 0, 0), new XYZ(0, 4, 0)], drawingId);
            // The file is opened on the path before anything is committed. Save then writes the
            // project's current entities and returns true.
            var file = new ProjectFileMemory(project);
            file.Open(path);
            Commit(project, "add", c => { c.TrackAdded(level); c.TrackAdded(line); });
            Assert.True(file.Save(project));

            // Open returns the project data read from the file, loaded into the fresh InMemory
            // store that is passed in.
            var opened = new ProjectFileMemory(new InMemory()).Open(path);

            Assert.Equal(2.5, opened.GetEntity<Level>(level.Id).Elevation);
            Assert.Equal(4, Assert.IsType<Polyline3>(opened.GetEntity(line.Id)).Vertices[1].Y);
            // The saved file carries entities but no undo history.
            Assert.Empty(opened.PreviewUndo());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
