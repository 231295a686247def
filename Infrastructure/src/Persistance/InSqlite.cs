using System.Collections;
using System.Diagnostics;
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using Infrastructure.Persistance.Repository;
using Microsoft.Data.Sqlite;
using ProtoBuf.Meta;
using Infrastructure.Persistance.Serialization;

namespace Infrastructure.Persistance;

/// <summary>
/// Implements IProjectData over a single SqliteConnection, with session_meta used for crash
/// detection (clean_exit, last_commit_at) and for schema-version checks.
/// </summary>
public class InSqlite : IProjectData, IDisposable
{
    /// <summary>
    /// Raised after each non-empty commit and after each undo or redo step, with the change that
    /// was actually written. It is raised outside the lock, so handlers can call back into this
    /// object.
    /// </summary>
    public event EventHandler<IEntityChange>? OnEntityChange;

    /// <summary>
    /// Drawing entities, other entities and undo items go to separate repositories, but all three
    /// use the same connection and the same type model.
    /// </summary>
    private DrawingEntityRepository DrawingEntities { get; }
    private EntityRepository Entities { get; }
    private UndoRepository UndoHistory { get; }

    /// <summary>
    /// Every repository uses the one shared connection, so each read and write takes this lock.
    /// Monitor locks are re-entrant, which lets InternalCommitChange call repository lookups while
    /// already holding it.
    /// </summary>
    private readonly object _dbLock = new();

    private readonly SqliteConnection _connection;
    /// <summary>
    /// Null for in-memory databases; Dispose uses this to skip the WAL checkpoint, which only
    /// applies to files.
    /// </summary>
    private readonly string _dbPath;
    private bool isDisposed;

    /// <summary>
    /// Change watchers query for existing entities, but when merging with undo change set, these entities are not in the currently watched change set. This works around that issue.
    /// </summary>
    private IChangeCoordinator[]? changeWatchers;

    private const bool requestLogging = false;
    private Dictionary<string, int> requestByTypeCount = new Dictionary<string, int>();
    private Dictionary<string, int> requestByIdCount = new Dictionary<string, int>();
    private int byDrawing = 0;
    private int byDrawingIds = 0;
    private int byDrawingWhere = 0;

    /// <summary>
    /// When useInMemory is true, dbPath is not used to open anything, and the database lasts only
    /// as long as this connection.
    /// </summary>
    public InSqlite(string dbPath, bool useInMemory = false)
    {
        // The null-forgiving operator hides the null from the compiler; Dispose relies on the null
        // to tell the two modes apart.
        _dbPath = useInMemory ? null! : dbPath;

        if (!useInMemory)
        {
            // Ensure the database directory exists
            var dir = Path.GetDirectoryName(dbPath);
            // A bare file name gives an empty directory string, and Directory.Exists("") is false,
            // so an empty string is skipped just like null.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        // Build connection string
        string connectionString = useInMemory
            ? "Data Source=:memory:"
            : $"Data Source={dbPath}";

        // Open connection with corruption fallback
        _connection = OpenConnectionWithFallback(dbPath, connectionString, useInMemory);

        // Ensure session_meta table exists
        CreateSessionMetaTable();

        // project types
        RuntimeTypeModel model = RuntimeTypeModel.Create();
        // All type definitions are registered on the shared model before any repository receives
        // it.
        EntityModel.DefineEntityMetaInfo(model);
        DrawingEntityModel.DefineEntityMetaInfo(model);
        UndoModel.DefineEntityMetaInfo(model);

        // The repositories are built only after the connection is open and session_meta exists, so
        // they start on a usable database.
        DrawingEntities = new DrawingEntityRepository(_connection, model);
        Entities = new EntityRepository(_connection, model);
        UndoHistory = new UndoRepository(_connection, model);
    }

    /// <summary>Creates the session_meta table if it doesn't exist.</summary>
    private void CreateSessionMetaTable()
    {
        // Like every other database access here, table creation runs under the shared lock.
        lock (_dbLock)
        {
            using var cmd = _connection.CreateCommand();
            // IF NOT EXISTS keeps this idempotent on an existing file. No row is inserted here; in
            // the code shown, only ResetDatabase inserts one. Without a row, the session getters
            // return null or false and MarkCleanExit updates nothing.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS session_meta (
    started_at TEXT,
    last_commit_at TEXT,
    clean_exit INTEGER DEFAULT 0,
    schema_version TEXT,
    revit_project_id TEXT
);";
            cmd.ExecuteNonQuery();
        }
    }


   
    /// <summary>
        /// Returns the current assembly version string.
        /// </summary>
        public static string CurrentSchemaVersion =>
          System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
    /// <summary>
    /// The explicit interface member forwards to the static property. That property falls back to
    /// "unknown" when there is no entry assembly or no version.
    /// </summary>
    string IProjectData.CurrentSchemaVersion => CurrentSchemaVersion;
    /// <summary>
    /// Deletes all data from the database and recreates the session_meta row.
    /// Used when the schema version changes to start fresh.
    /// </summary>
    public void ResetDatabase()
    {
        // Runs under the lock so that no commit can interleave between the deletes and the new
        // session row.
        lock (_dbLock)
        {
            // One transaction covers the deletes and the insert, so a failure leaves the old data
            // and the old session row in place.
            using var transaction = _connection.BeginTransaction();
            try
            {
                // Microsoft.Data.Sqlite runs every statement in a multi-statement CommandText, so
                // all four tables are emptied by this one command.
                using var deleteCmd = _connection.CreateCommand();
                deleteCmd.Transaction = transaction;
                deleteCmd.CommandText = @"DELETE FROM DrawingEntities;
DELETE FROM Entities;
DELETE FROM UndoHistory;
DELETE FROM session_meta;";
                deleteCmd.ExecuteNonQuery();

                using var insertCmd = _connection.CreateCommand();
                insertCmd.Transaction = transaction;
                // Leaves exactly one session row. clean_exit starts at 0, so HasDirtySession
                // reports true until MarkCleanExit runs, and last_commit_at stays NULL until the
                // first commit.
                insertCmd.CommandText = @"INSERT INTO session_meta (started_at, last_commit_at, clean_exit, schema_version, revit_project_id)
VALUES ($started_at, NULL, 0, $schema_version, NULL);";
                // The round-trip "O" format stores UTC with full precision as ISO 8601 text, which
                // LastCommitAt parses back.
                insertCmd.Parameters.AddWithValue("$started_at", DateTime.UtcNow.ToString("O"));
                insertCmd.Parameters.AddWithValue("$schema_version", CurrentSchemaVersion);
                insertCmd.ExecuteNonQuery();

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
    }

    /// <summary>Clears undo and redo history while preserving entities.</summary>
    public void ClearUndoHistory()
    {
        // Both stacks are cleared under one lock acquisition, so no reader sees an empty undo
        // stack next to a stale redo stack. Stored entities are left as they are.
        lock (_dbLock)
        {
            UndoHistory.ClearUndo();
            UndoHistory.ClearRedo();
        }
    }
    /// <summary>
    /// Opens a SQLite connection and applies PRAGMAs.
    /// If the file is corrupt or can't be opened, deletes it and starts fresh.
    /// If WAL files exist alongside a corrupt or unopenable base file, they are also removed.
    /// </summary>
    private static SqliteConnection OpenConnectionWithFallback(string dbPath, string connectionString, bool useInMemory)
    {
        // Kept outside the try so the catch block can close whichever connection object was last
        // created.
        SqliteConnection? connection = null;

        try
        {
            connection = new SqliteConnection(connectionString);
            // A file that is not a SQLite database, or cannot be opened, throws SqliteException
            // here and goes to the catch below.
            connection.Open();

            ApplyPragmas(connection, useInMemory);

            // Run integrity check on file databases only
            if (!useInMemory && !PassesIntegrityCheck(connection))
            {
                Trace.TraceWarning("InSqlite: integrity_check failed — deleting database files and starting fresh.");
                connection.Close();
                // Clearing the pool releases the native handle that pooling would otherwise keep
                // open, so the files can be deleted.
                SqliteConnection.ClearPool(connection);

                DeleteDatabaseFiles(dbPath);

                // This reopen is still inside the try, so if it fails the catch block deletes the
                // files again and makes one more attempt.
                connection = new SqliteConnection(connectionString);
                connection.Open();
                ApplyPragmas(connection, useInMemory);
            }

            return connection;
        }
        catch (SqliteException ex)
        {
            // Key error: "file is not a database" (26) or any other open failure
            Trace.TraceWarning($"InSqlite: failed to open database ({ex.Message}) — deleting files and starting fresh.");

            if (connection != null)
            {
                // Closing a half-opened connection may throw as well; that error is ignored so
                // recovery can continue.
                try { connection.Close(); SqliteConnection.ClearPool(connection); } catch { }
            }

            // In-memory mode has no files to remove, so it only retries the open.
            if (!useInMemory)
            {
                DeleteDatabaseFiles(dbPath);

                // Makes sure the target directory exists before the retry creates a new empty file
                // there.
                var dir = Path.GetDirectoryName(dbPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }

            // Retry with a clean file
            connection = new SqliteConnection(connectionString);
            connection.Open();
            ApplyPragmas(connection, useInMemory);

            return connection;
        }
    }

    /// <summary>
    /// A negative cache_size is measured in KiB, so -65536 gives a 64 MiB page cache. mmap_size
    /// 268435456 maps up to 256 MiB (256 × 1024 × 1024). File databases use WAL with synchronous
    /// NORMAL. In-memory ones turn off syncing and take an exclusive lock, since no other
    /// connection can reach them.
    /// </summary>
    private static void ApplyPragmas(SqliteConnection connection, bool useInMemory)
    {
        using var pragmaCmd = connection.CreateCommand();
        pragmaCmd.CommandText = useInMemory
            ? @"PRAGMA synchronous = OFF;
PRAGMA cache_size = -65536;
PRAGMA temp_store = MEMORY;
PRAGMA locking_mode = EXCLUSIVE;
PRAGMA foreign_keys = OFF;"
            : @"PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;
PRAGMA cache_size = -65536;
PRAGMA temp_store = MEMORY;
PRAGMA mmap_size = 268435456;
PRAGMA foreign_keys = OFF;";
        pragmaCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// integrity_check returns the single row "ok" for a sound file and otherwise returns rows
    /// describing problems. ExecuteScalar reads the first row, so anything other than exactly "ok",
    /// including null, counts as a failure.
    /// </summary>
    private static bool PassesIntegrityCheck(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        var result = cmd.ExecuteScalar() as string;
        return result == "ok";
    }

    /// <summary>
    /// The -wal and -shm sidecar files are removed together with the main file, so a new database
    /// is not paired with a write-ahead log left over from the deleted one.
    /// </summary>
    private static void DeleteDatabaseFiles(string dbPath)
    {
        if (File.Exists(dbPath))
            File.Delete(dbPath);
        if (File.Exists(dbPath + "-wal"))
            File.Delete(dbPath + "-wal");
        if (File.Exists(dbPath + "-shm"))
            File.Delete(dbPath + "-shm");
    }


    #region Main IDisposable boilerplate

    /// <summary>
    /// Standard dispose pattern; SuppressFinalize is harmless here because the class declares no
    /// finalizer.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }


    /// <summary>
    /// The isDisposed flag makes repeated calls return early, so the connection is closed at most
    /// once.
    /// </summary>
    protected virtual void Dispose(bool dispose)
    {
        if (isDisposed)
        {
            return;
        }

        if (_connection != null)
        {
            // For file-based connections: checkpoint WAL so the main DB file
            // is fully up-to-date before closing. This ensures future opens
            // of the same file don't need to replay WAL (which would fail on
            // a newly created empty database).
            if (_dbPath != null)
            {
                try
                {
                    using var ckptCmd = _connection.CreateCommand();
                    // TRUNCATE copies all WAL content into the main file and then truncates the
                    // WAL to zero bytes.
                    ckptCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    ckptCmd.ExecuteNonQuery();
                }
                catch
                {
                    // If checkpoint fails, the WAL will be replayed next time
                }
            }

            _connection.Close();
            _connection.Dispose();
            // Releases the pooled native handle, so the file is not held open after disposal.
            SqliteConnection.ClearPool(_connection);
        }

        isDisposed = true;
    }

    #endregion

    /// <summary>
    /// The collection expression copies the list into a new array, so later edits to the caller's
    /// list have no effect. Coordinators run in list order, and each receives the change returned
    /// by the one before.
    /// </summary>
    public void SetChangeCoordinators(IList<IChangeCoordinator> watchers)
    {
        changeWatchers = [.. watchers];
    }

    // --- Crash-detection API ---

    /// <summary>
    /// Returns true if the last session ended with a dirty shutdown
    /// (no MarkCleanExit call after the last commit).
    /// </summary>
    public bool HasDirtySession
    {
        // Reads the first session row. clean_exit is stored as INTEGER and read back as long, so
        // this returns true only when a row exists and holds 0. No row or a NULL value gives
        // false.
        get
        {
            lock (_dbLock)
            {
                using var cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT clean_exit FROM session_meta LIMIT 1;";
                var result = cmd.ExecuteScalar();
                return result is long v && v == 0;
            }
        }
    }

    /// <summary>
    /// Returns the timestamp of the last successful commit,
    /// or null if no commits have been made.
    /// </summary>
    public DateTime? LastCommitAt
    {
        // A NULL column, a missing row or unparsable text gives null. Because no DateTimeStyles
        // are passed, a stored UTC "O" string ending in Z is returned converted to local time.
        get
        {
            lock (_dbLock)
            {
                using var cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT last_commit_at FROM session_meta LIMIT 1;";
                return DateTime.TryParse(cmd.ExecuteScalar() as string, out var dt) ? dt : null;
            }
        }
    }

    /// <summary>
    /// Returns the stored schema version (assembly version) of the database,
    /// or null if not set.
    /// </summary>
    public string? StoredSchemaVersion
    {
        get
        {
            lock (_dbLock)
            {
                using var cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT schema_version FROM session_meta LIMIT 1;";
                // Returns null when there is no session row or the column is NULL. It is compared
                // against CurrentSchemaVersion to decide whether to reset.
                return cmd.ExecuteScalar() as string;
            }
        }
    }

    /// <summary>
    /// Returns the stored Revit project ID, or null if not set.
    /// </summary>
    public Guid? RevitProjectId
    {
        get
        {
            lock (_dbLock)
            {
                using var cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT revit_project_id FROM session_meta LIMIT 1;";
                // Guid.Empty is reported as null, matching the commit path, which never writes an
                // empty id.
                return Guid.TryParse(cmd.ExecuteScalar() as string, out var id) && id != Guid.Empty ? id : null;
            }
        }
    }

    /// <summary>
    /// Marks the session as cleanly exited so it won't be flagged as dirty on next load.
    /// </summary>
    public void MarkCleanExit()
    {
        // Only the first row by rowid is updated, and with no row nothing changes. Commits leave
        // clean_exit alone; in the code shown, only ResetDatabase writes it back to 0.
        lock (_dbLock)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE session_meta SET clean_exit = 1 WHERE rowid = (SELECT MIN(rowid) FROM session_meta);";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A change with nothing in it is returned as is: no coordinators run, no write happens, the
    /// stacks are untouched and no event is raised.
    /// </summary>
    public IEntityChange CommitChange(IEntityChange change)
    {
        if (!change.HasChanges) return change;
        else
        {
            // The foreach is the body of this if, so coordinators run only when some are
            // registered and the change asks for them. Each may return a replacement change, and
            // every later step uses the final one.
            if (changeWatchers != null && change.ApplyChangeWatchers) // list is null unless initialized
                 
                // these guys need read access, but they are queued up after the  write commands. using task.wait was causing a deadlock
                foreach (var changeProc in changeWatchers)
                    change = changeProc.WatchChange(change);

            // The write takes the lock itself. Coordinators run before it, so their reads are not
            // blocked by this commit.
            var undoItem = InternalCommitChange(change);

            lock (_dbLock)
            {
                // Three cases. An undoable change with a non-empty inverse is pushed. An undoable
                // change whose inverse is empty leaves the undo stack untouched. A non-undoable
                // change clears the whole undo stack.
                if (change.IsUndoable && undoItem.Undo.HasChanges)
                    UndoHistory.PushUndo(undoItem);
                else if (!change.IsUndoable)
                    UndoHistory.ClearUndo();

                // Any new commit invalidates the redo stack
                UndoHistory.ClearRedo();
            }

            // The event carries undoItem.Do, which is the change after coordinators have run, not
            // necessarily the object passed in.
            OnEntityChange?.Invoke(this, undoItem.Do);
            return undoItem.Do;
        }
    }

    /// <summary>
    /// Same steps as CommitChange, but run on the thread pool. The token is checked only before
    /// work begins, so a write that has started is not cancelled. Progress is reported at 0.1, 0.5,
    /// 0.8 and 1.0, and the event is raised on the pool thread.
    /// </summary>
    public async Task<IEntityChange> CommitChangeAsync(IEntityChange change, IProgress<ProgressData>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!change.HasChanges)
            return change;

        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report(new ProgressData("Preparing changes...", 0.1f));

            if (changeWatchers != null && change.ApplyChangeWatchers)
            {
                foreach (var changeProc in changeWatchers)
                    change = changeProc.WatchChange(change);
            }

            progress?.Report(new ProgressData("Writing changes...", 0.5f));

            var undoItem = InternalCommitChange(change);

            progress?.Report(new ProgressData("Writing undo...", 0.8f));

            lock (_dbLock)
            {
                if (change.IsUndoable && undoItem.Undo.HasChanges)
                    UndoHistory.PushUndo(undoItem);
                else if (!change.IsUndoable)
                    UndoHistory.ClearUndo();

                UndoHistory.ClearRedo();
            }

            progress?.Report(new ProgressData("Done", 1.0f));
            OnEntityChange?.Invoke(this, undoItem.Do);
            return undoItem.Do;
        }, cancellationToken);
    }

    /// <summary>
    /// Builds the inverse change and then writes the change, both under one lock. Removed entities
    /// become adds in the inverse. Changed entities become either their stored old version or a
    /// removal if they were not stored yet. Added entities become removals. For example, adding A,
    /// changing stored B (old B0) and removing C gives an inverse that adds C, changes back to B0
    /// and removes A. RenderMesh entities are written but never tracked for undo.
    /// </summary>
    private UndoItem InternalCommitChange(IEntityChange change)
    {
        lock (_dbLock)
        {
            // Always populate Undo so the UI can show "Redo (N)" and "Undo" label info.
            // Only push to the stack when change.IsUndoable is true.
            var undo = new UndoItem
            {
                Name = change.Label,
                Do = change
            };

            #region Drawing Entity Changes

            // Deletions are split by IDrawingEntity because each kind lives in its own repository.
            var deletedDrawingEntityIds = new HashSet<Guid>();
            var deletedEntityIds = new HashSet<Guid>();

            // figure out undo tracking list
            var changedDrawingEntities = new List<BaseDrawingEntity>();
            var changedEntities = new List<BaseEntity>();

            foreach (var entity in change.GetRemoved())
                if (entity is IDrawingEntity)
                    deletedDrawingEntityIds.Add(entity.Id);
                else
                    deletedEntityIds.Add(entity.Id);

            // removals dont include actual entities
            undo.Undo.TrackAdded(change.GetRemoved().Where(e => e is not RenderMesh).ToList());

            // need the old version of the changed entities for undo
            var changedIds = new HashSet<Guid>();
            // RenderMesh ids are left out, so no old version is fetched for them.
            var changedEntityIds = new HashSet<Guid>();

            foreach (var entity in change.GetChanged())
                if (entity is IDrawingEntity)
                {
                    if (entity is not RenderMesh)
                        changedIds.Add(entity.Id);
                }
                else
                    changedEntityIds.Add(entity.Id);

            foreach (var entity in change.GetAdded())
                if (entity is IDrawingEntity)
                {
                    if (entity is not RenderMesh)
                        changedIds.Add(entity.Id);
                }
                else
                    changedEntityIds.Add(entity.Id);

            // One batched lookup per repository, done before the transaction below writes
            // anything, so the cached versions are what the database held before this commit.
            var oldChangedDrawingEntityCache = DrawingEntities.GetById(changedIds.ToArray()).ToDictionary(e => e.Id);
            var oldChangedEntityCache = Entities.GetById(changedEntityIds.ToArray()).ToDictionary(e => e.Id);

            foreach (var entity in change.GetChanged())
                if (entity is IDrawingEntity drawingEntity)
                {
                    if (entity is not RenderMesh)
                    {
                        // A changed entity that is not stored yet is treated as new, so the
                        // inverse removes it.
                        if (oldChangedDrawingEntityCache.TryGetValue(entity.Id, out var oldEntity))
                            undo.Undo.TrackChanged(oldEntity);
                        else
                            undo.Undo.TrackRemoved(entity);
                    }

                    // RenderMesh still reaches the save list even though it has no undo tracking.
                    if (drawingEntity is BaseDrawingEntity bDrawingEntity)
                        changedDrawingEntities.Add(bDrawingEntity);
                }
                else
                {
                    if (oldChangedEntityCache.TryGetValue(entity.Id, out var oldEntity))
                        undo.Undo.TrackChanged(oldEntity);
                    else
                        undo.Undo.TrackRemoved(entity);

                    if (entity is BaseEntity bEntity)
                        changedEntities.Add(bEntity);
                }

            // changed/added can overlap, so re-track them if present
            foreach (var entity in change.GetAdded())
                if (entity is IDrawingEntity drawingEntity)
                {
                    if (entity is not RenderMesh)
                        if (oldChangedDrawingEntityCache.TryGetValue(entity.Id, out var oldEntity))
                            undo.Undo.TrackChanged(oldEntity);

                    if (drawingEntity is BaseDrawingEntity bDrawingEntity)
                        changedDrawingEntities.Add(bDrawingEntity);
                }
                else
                {
                    if (oldChangedEntityCache.TryGetValue(entity.Id, out var oldEntity))
                        undo.Undo.TrackChanged(oldEntity);

                    if (entity is BaseEntity bEntity)
                        changedEntities.Add(bEntity);
                }

            // Every added non-RenderMesh entity is marked for removal in the inverse.
            undo.Undo.TrackRemoved(change.GetAdded().Where(e => e is not RenderMesh).ToList());

            #endregion

            // One transaction covers both repositories and the session_meta update. Any exception,
            // including the count checks in the save helpers, rolls everything back and rethrows,
            // so the caller never pushes an undo item for a failed write.
            using var transaction = _connection.BeginTransaction();
            try
            {
                SaveDrawingEntities(changedDrawingEntities, deletedDrawingEntityIds.ToArray(), transaction);
                SaveEntities(changedEntities, deletedEntityIds.ToArray(), transaction);

                using var metaCmd = _connection.CreateCommand();
                metaCmd.Transaction = transaction;
                // Only the first session row is updated. COALESCE keeps the stored
                // revit_project_id whenever the parameter is NULL.
                metaCmd.CommandText = @"UPDATE session_meta
SET last_commit_at = $last_commit_at,
    revit_project_id = COALESCE($revit_project_id, revit_project_id)
WHERE rowid = (SELECT MIN(rowid) FROM session_meta)";;
                metaCmd.Parameters.AddWithValue("$last_commit_at", DateTime.UtcNow.ToString("O"));

                // Save project ID if committed entity has a Metadata (project open record).
                // Guard against overwriting with Guid.Empty.
                var project = change.GetAdded().Concat(change.GetChanged())
                    .OfType<Metadata>().LastOrDefault();
                if (project != null && project.DocumentCreationGuid != Guid.Empty)
                    metaCmd.Parameters.AddWithValue("$revit_project_id", project!.DocumentCreationGuid.ToString());
                else
                    metaCmd.Parameters.AddWithValue("$revit_project_id", DBNull.Value);

                metaCmd.ExecuteNonQuery();

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }

            return undo;
        }
    }

    /// <summary>
    /// The repository reports how many rows it saved and deleted. For example, asked to save 3 and
    /// delete 2, a report of 3 and 1 throws, which makes InternalCommitChange roll back.
    /// </summary>
    private void SaveEntities(List<BaseEntity> entities, Guid[] deletes,
        SqliteTransaction? transaction = null)
    {
        var reqEntities = entities.Count;
        var reqDeletes = deletes.Count();

        var saved = Entities.Commit(entities.ToArray(), deletes, transaction);

        if (saved.Item1 != reqEntities || saved.Item2 != reqDeletes)
            throw new Exception(
                $"Expected to save {reqEntities} and delete {reqDeletes} entities but actually saved {saved.Item1} and deleted {saved.Item2}");
    }

    /// <summary>
    /// Adds the block definitions and photometric web definitions referenced by product inserts and
    /// by arrangement sources, then saves everything with the same count check as SaveEntities. The
    /// caller's list is extended in place, and the expected count includes these extra definitions.
    /// </summary>
    private void SaveDrawingEntities(List<BaseDrawingEntity> entities, Guid[] deletes,
        SqliteTransaction? transaction = null)
    {
        var extraDefinitionsForInserts = new List<BaseDrawingEntity>();

        // Include BlockDefinitions that belong to ProductInserts being saved.
        // Arrangements are handled by Arrangement.PersistModifiedInstances
        // which expands and saves all instances with their correct properties.
        foreach (var entity in entities)
        {
            if (entity is ProductInsert productInsert)
            {
                if (productInsert.BlockDefinition != null)
                    extraDefinitionsForInserts.Add(productInsert.BlockDefinition);

                if (productInsert.PhotometricWeb != null)
                {
                    // The stored id is set from the attached web before saving, so the saved
                    // insert points at the definition saved next to it.
                    productInsert.PhotometricWebBlockDefinitionId = productInsert.PhotometricWeb.Id;
                    extraDefinitionsForInserts.Add(productInsert.PhotometricWeb);
                }
            }

            if (entity is DomainData.Arrangement.Arrangement arrangement)
            {
                if (arrangement.Source is ProductInsert arrProd)
                {
                    if (arrProd.BlockDefinition != null)
                        extraDefinitionsForInserts.Add(arrProd.BlockDefinition);
                    if (arrProd.PhotometricWeb != null)
                    {
                        arrProd.PhotometricWebBlockDefinitionId = arrProd.PhotometricWeb.Id;
                        extraDefinitionsForInserts.Add(arrProd.PhotometricWeb);
                    }

                    // For arrangement instances only the photometric webs are collected; the
                    // instances themselves are not added to the save list.
                    foreach (var pi in arrangement.GetInstances().OfType<ProductInsert>())
                    {
                        if (pi.PhotometricWeb != null)
                        {
                            pi.PhotometricWebBlockDefinitionId = pi.PhotometricWeb.Id;
                            extraDefinitionsForInserts.Add(pi.PhotometricWeb);
                        }
                    }
                }
            }
        }

        entities.AddRange(extraDefinitionsForInserts);

        var reqEntities = entities.Count;
        var reqDeletes = deletes.Count();

        var saved = DrawingEntities.Commit(entities.ToArray(), deletes, transaction);

        if (saved.Item1 != reqEntities || saved.Item2 != reqDeletes)
            throw new Exception(
                $"Expected to save {reqEntities} and delete {reqDeletes} drawing entities but actually saved {saved.Item1} and deleted {saved.Item2}");
    }

    private void AddByIdLog(IEntity? entity)
    {
    }

    private void AddByTypeLog(Type aType)
    {
    }

    /// <summary>
    /// Searches the drawing repository first and falls back to the entity repository; null means
    /// neither holds the id.
    /// </summary>
    public IEntity? GetEntity(Guid id)
    {
        lock (_dbLock)
        {
            var drawingEntity = DrawingEntities.GetById(id);
            if (drawingEntity != null)
            {
                AddByIdLog(drawingEntity);
                return drawingEntity;
            }

            var entity = Entities.GetById(id);
            AddByIdLog(entity);
            return entity;
        }
    }

    /// <summary>
    /// Same search as GetEntity, drawing entities first; null when the id is of another type.
    /// </summary>
    public T? GetEntity<T>(Guid id) where T : BaseEntity => GetEntity(id) as T;

    /// <summary>
    /// Picks the repository by whether T implements IDrawingEntity. ToArray runs the query while
    /// the lock is held instead of when the caller enumerates, which is why the other readers below
    /// materialize the same way.
    /// </summary>
    public IEnumerable<T> GetEntityType<T>() where T : BaseEntity
    {
        var type = typeof(T);
        AddByTypeLog(type);

        if (typeof(IDrawingEntity).IsAssignableFrom(type))
            lock (_dbLock)
                return DrawingEntities.GetByEntityType(type).OfType<T>().ToArray();
        else
            lock (_dbLock)
                return Entities.GetByEntityType(type).OfType<T>().ToArray();
    }

    public IEnumerable<IDrawingEntity> GetDrawingEntities(Guid drawingId)
    {
        lock (_dbLock)
            return DrawingEntities.GetByDrawingId(drawingId).ToArray();
    }

    public IEnumerable<IDrawingEntity> GetDrawingEntities(Guid drawingId, Guid[] Ids)
    {
        // An empty id list returns at once without taking the lock or querying.
        if (Ids.Length == 0)
            return [];
        lock (_dbLock)
            return DrawingEntities.GetById(Ids).ToArray();
    }

    public bool HasDrawingEntityType<T>() where T : BaseDrawingEntity
    {
        lock (_dbLock)
            return DrawingEntities.Exists<T>();
    }

    /// <summary>
    /// Loads every stored T and tests each in memory; Any stops at the first match.
    /// </summary>
    public bool HasDrawingEntityType<T>(Func<object, bool> condition) where T : BaseDrawingEntity
    {
        lock (_dbLock)
            return DrawingEntities.GetByEntityType<T>().Any(x => condition(x));
    }

    public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId) where T : BaseDrawingEntity
    {
        lock (_dbLock)
            return DrawingEntities.GetByDrawingId<T>(drawingId).ToArray();
    }

    public IEnumerable<T> GetDrawingEntityType<T>(Guid drawingId, BoundingBox bounds) where T : BaseDrawingEntity
    {
        lock (_dbLock)
            return DrawingEntities.GetByDrawingIdAndBounds<T>(drawingId, bounds).ToArray();
    }

    // This is a SLOOOOOOW method
    public IEnumerable<T> GetDrawingEntityType<T>(Func<object, bool> condition) where T : BaseDrawingEntity
    {
        // Every stored T is loaded and deserialized before the condition filters them in memory.
        lock (_dbLock)
            return DrawingEntities.GetByEntityType<T>().Where(x => condition(x)).ToArray();
    }

    /// <summary>
    /// Each step pops one undo item, writes its inverse through InternalCommitChange and pushes the
    /// resulting inverse onto the redo stack. It bypasses CommitChange, so coordinators do not run
    /// and redo is not cleared. An empty stack makes the remaining steps no-ops, and a level of
    /// zero or less does nothing.
    /// </summary>
    public IEntityChange Undo(int level = 1)
    {
        var effects = new EntityChange();
        for (var i = 0; i < level; i++)
        {
            UndoItem? undoItem;
            lock (_dbLock)
                undoItem = UndoHistory.PopUndo();

            if (undoItem != null)
            {
                // Links block definitions before writing, because deserialized undo items carry
                // only ids.
                undoItem.Undo = HydrateProductDefinitions(undoItem.Undo);

                var forRedo = InternalCommitChange(undoItem.Undo);
                // Keeps the original label, so redo previews show the same name as the undo did.
                forRedo.Name = undoItem.Name;

                lock (_dbLock)
                    UndoHistory.PushRedo(forRedo);

                OnEntityChange?.Invoke(this, forRedo.Do);
                effects.MergeChange(forRedo.Do);
            }
        }

        return effects;
    }

    /// <summary>
    /// Mirror of Undo: it pops from redo and pushes onto undo, and leaves the redo stack in place
    /// for further steps.
    /// </summary>
    public IEntityChange Redo(int level = 1)
    {
        var effects = new EntityChange();

        for (var i = 0; i < level; i++)
        {
            UndoItem? undoItem;
            lock (_dbLock)
                undoItem = UndoHistory.PopRedo();

            if (undoItem != null)
            {
                undoItem.Undo = HydrateProductDefinitions(undoItem.Undo);

                var forUndo = InternalCommitChange(undoItem.Undo);
                forUndo.Name = undoItem.Name;

                lock (_dbLock)
                    UndoHistory.PushUndo(forUndo);

                OnEntityChange?.Invoke(this, forUndo.Do);
                effects.MergeChange(forUndo.Do);
            }
        }

        return effects;
    }

    public List<string> PreviewUndo()
    {
        lock (_dbLock)
            return UndoHistory.PreviewUndo();
    }

    public List<string> PreviewRedo()
    {
        lock (_dbLock)
            return UndoHistory.PreviewRedo();
    }

    /// <summary>
    /// Builds an id map of every stored BlockDefinition, overridden by versions carried in the
    /// change. For example, if the database holds D and the change holds D', inserts that reference
    /// D's id get D'. Arrangements and block inserts are then re-tracked into the same change with
    /// those links set.
    /// </summary>
    private IEntityChange HydrateProductDefinitions(IEntityChange undo)
    {
        // Build a dictionary of all definitions: undo DB (older versions with original Positions)
        // take priority over DB (current, possibly corrupted Positions)
        var allDefs = this.GetEntityType<BlockDefinition>()
            .ToDictionary(x => x.Id, x => x);

        foreach (var undoDef in undo.GetChanged().OfType<BlockDefinition>())
            allDefs[undoDef.Id] = undoDef;
        var productDefs = allDefs.Values.ToArray();

        // Arrangement added → link Arrangement → BlockDefinition (for save path)
        foreach (var arr in undo.GetAdded().OfType<DomainData.Arrangement.Arrangement>())
            undo.TrackAdded(HydrateBlockDef(arr, productDefs));
        // Arrangement changed → hydrate even though rendering uses Source directly,
        // because the save path (PopulateBlockDefinitions) needs FrameworkId there.
        foreach (var arr in undo.GetChanged().OfType<DomainData.Arrangement.Arrangement>())
            undo.TrackChanged(HydrateBlockDef(arr, productDefs));

        // BlockInsert added/changed → link BlockDefinition (hydrate from DB if needed)
        foreach (var blockInsert in undo.GetAdded().OfType<BlockInsert>().ToList())
            undo.TrackAdded(HydrateBlockInsert(blockInsert, productDefs));
        // ToList snapshots the inserts before they are re-tracked into the change being
        // enumerated.
        foreach (var blockInsert in undo.GetChanged().OfType<BlockInsert>().ToList())
            undo.TrackChanged(HydrateBlockInsert(blockInsert, productDefs));

        return undo;
    }

    /// <summary>
    /// Links only when BlockDefinitionId is set and a match exists; otherwise any existing
    /// BlockDefinition is left untouched. The search is linear per insert.
    /// </summary>
    private static BlockInsert HydrateBlockInsert(
        BlockInsert blockInsert, BlockDefinition[] productDefs)
    {
        if (blockInsert.BlockDefinitionId.HasValue)
        {
            var def = productDefs
                .FirstOrDefault(d => d.Id == blockInsert.BlockDefinitionId);
            if (def != null)
                blockInsert.BlockDefinition = def;
        }

        return blockInsert;
    }

    /// <summary>
    /// Returns the arrangement unchanged unless Settings.ProductDefinitionId is set and Source is a
    /// ProductInsert with a BlockDefinitionId. The lookup matches on the insert's
    /// BlockDefinitionId, and the value passed may be null when no definition matches.
    /// </summary>
    private static DomainData.Arrangement.Arrangement HydrateBlockDef(DomainData.Arrangement.Arrangement arr, BlockDefinition[] defs)
    {
        if (!arr.Settings.ProductDefinitionId.HasValue)
            return arr;

        // Set BlockDefinition if not already linked (save path needs FrameworkId)
        if (arr.Source is ProductInsert { BlockDefinitionId: not null } productInsert)
            arr.PopulateBlockDefinitions(
                defs.FirstOrDefault(d => d.Id == productInsert.BlockDefinitionId));

        return arr;
    }

}
