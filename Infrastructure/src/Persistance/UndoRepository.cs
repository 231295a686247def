/*
 * Keeps undo and redo history for a project in one SQLite table, storing each UndoItem as a
 * protobuf blob tagged with its stack name. Both logical stacks share the table and its
 * AUTOINCREMENT Id, so "top of stack" means the highest Id carrying that StackType. Every public
 * operation forwards to a private helper that takes the stack name, so the undo and redo paths run
 * the same SQL. A constructor must run InitializeDatabase before any other call, because each
 * helper expects the UndoHistory table to exist on the connection.
 */
using DomainData.Project;
using Microsoft.Data.Sqlite;
using ProtoBuf.Meta;

namespace Infrastructure.Persistance
{
    /// <summary>
    /// SQLite-backed undo/redo stack.
    /// Two logical stacks: "Undo" and "Redo"
    ///
    /// Undo: most recent action at top (Id DESC)
    /// Redo: items pushed when an Undo is performed
    /// </summary>
    public class UndoRepository : IDisposable
    {
        /// <summary>
        /// These strings are the exact StackType column values, so rows written under one value are
        /// invisible to the other stack.
        /// </summary>
        private const string UndoStack = "Undo";
        private const string RedoStack = "Redo";
        /// <summary>
        /// True only when the path-based constructor opened the connection itself; Dispose closes
        /// the connection only in that case.
        /// </summary>
        private readonly bool _ownsConnection;
        private readonly SqliteConnection _connection;
        private readonly RuntimeTypeModel _model;
        /// <summary>
        /// Guards Dispose so that a second call does nothing.
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// Opens a private connection and builds a fresh protobuf model; with useInMemory, SQLite
        /// keeps the database only while this connection is open, so the history ends at Dispose.
        /// </summary>
        public UndoRepository(string dbPath,
            bool useInMemory = false)
            : this(CreateConnection(dbPath, useInMemory),
                   CreateModel(), ownsConnection: true)
        {
        }

        /// <param name="connection">Connection to reuse (not owned).</param>
        /// <param name="model">Shared protobuf model.</param>
        public UndoRepository(SqliteConnection connection,
            RuntimeTypeModel model)
            : this(connection, model, ownsConnection: false)
        {
        }

        /// <summary>
        /// The connection must already be open, since schema commands run straight away inside this
        /// constructor.
        /// </summary>
        public UndoRepository(SqliteConnection connection, RuntimeTypeModel model, bool ownsConnection)
        {
            _connection = connection;
            _model = model;
            // Schema creation uses IF NOT EXISTS, so several repositories on one connection or
            // file can each run it without conflict.
            InitializeDatabase();
            _ownsConnection = ownsConnection;
        }

        private static SqliteConnection CreateConnection(string dbPath, bool useInMemory)
        {
            SqliteConnection conn = new SqliteConnection(
                useInMemory ? "Data Source=:memory:" : $"Data Source={dbPath}");
            conn.Open();
            return conn;
        }

        private static RuntimeTypeModel CreateModel()
        {
            // Registers the three model classes' metadata on a new model so UndoItem and the types
            // it contains can be serialized with it.
            RuntimeTypeModel model = RuntimeTypeModel.Create("CreateModel");
            EntityModel.DefineEntityMetaInfo(model);
            DrawingEntityModel.DefineEntityMetaInfo(model);
            UndoModel.DefineEntityMetaInfo(model);
            return model;
        }

        private void InitializeDatabase()
        {
            SqliteCommand pragmaCmd = _connection.CreateCommand();
            pragmaCmd.CommandText = "PRAGMA journal_mode=WAL;";
            pragmaCmd.ExecuteNonQuery();

            SqliteCommand tableCmd = _connection.CreateCommand();
            // AUTOINCREMENT keeps Ids rising and never reuses them, which gives the newest-first
            // ordering every query relies on; the StackType index serves the WHERE clauses below.
            tableCmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS UndoHistory (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StackType TEXT NOT NULL,
                    Name TEXT NOT NULL,
                    Data BLOB NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_undo_stack_type
                    ON UndoHistory(StackType);
            ";
            tableCmd.ExecuteNonQuery();
        }

        // ==========================================
        // PROTOBUF HELPERS
        // ==========================================
        private byte[] Serialize(UndoItem item)
            => ProtobufHelper<UndoItem>.ToByteArray(item, _model);

        /// <summary>
        /// Uses the same _model as Serialize, so blobs written through a model lacking these
        /// registrations may not read back.
        /// </summary>
        private UndoItem Deserialize(byte[] bytes)
            => ProtobufHelper<UndoItem>.ByteToObject(bytes, _model);

        // ==========================================
        // PUSH
        // ==========================================
        /// <summary>
        /// Push an action onto the undo stack.
        /// </summary>
        public void PushUndo(UndoItem item)
            => Push(item, UndoStack);

        /// <summary>
        /// Neither push clears the other stack; keeping undo and redo consistent is left to the
        /// caller.
        /// </summary>
        public void PushRedo(UndoItem item)
            => Push(item, RedoStack);

        // ==========================================
        // POP
        // ==========================================
        public UndoItem PopUndo() => Pop(UndoStack);

        /// <summary>
        /// Both pops can return null, either when the stack is empty or when reading the item
        /// fails.
        /// </summary>
        public UndoItem PopRedo() => Pop(RedoStack);

        // ==========================================
        // COUNT
        // ==========================================
        public int UndoCount => Count(UndoStack);

        /// <summary>
        /// Counts rows for one StackType, so the result is that stack's depth.
        /// </summary>
        public int RedoCount => Count(RedoStack);

        // ==========================================
        // CLEAR
        // ==========================================
        public void ClearUndo() => Clear(UndoStack);

        /// <summary>
        /// Removes only that stack's rows; the AUTOINCREMENT sequence is not reset, so later pushes
        /// still get higher Ids.
        /// </summary>
        public void ClearRedo() => Clear(RedoStack);

        // ==========================================
        // PREVIEW
        // ==========================================
        public List<string> PreviewUndo() => PeekNames(UndoStack);

        /// <summary>
        /// Returns names only, newest first, without decoding the blobs.
        /// </summary>
        public List<string> PreviewRedo() => PeekNames(RedoStack);

        // ==========================================
        // INTERNAL
        // ==========================================
        private void Push(UndoItem item, string stackType)
        {
            byte[] bytes = Serialize(item);

            SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO UndoHistory (StackType, Name, Data)
                VALUES (@stackType, @name, @data)
            ";
            cmd.Parameters.AddWithValue("@stackType", stackType);
            // The Name column is NOT NULL, so a missing name is stored as "not set".
            cmd.Parameters.AddWithValue("@name", item.Name ?? "not set");
            cmd.Parameters.AddWithValue("@data", bytes);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The select and delete share one transaction, so a popped row is removed exactly when its
        /// item was read and decoded.
        /// </summary>
        private UndoItem? Pop(string stackType)
        {
            using SqliteTransaction tx = _connection.BeginTransaction();

            try
            {
                SqliteCommand selectCmd = _connection.CreateCommand();
                selectCmd.Transaction = tx;
                selectCmd.CommandText = @"
                    SELECT Id, Data FROM UndoHistory
                    WHERE StackType = @stackType
                    ORDER BY Id DESC
                    LIMIT 1
                ";
                selectCmd.Parameters.AddWithValue("@stackType", stackType);

                long rowId;
                UndoItem result;

                using (SqliteDataReader reader = selectCmd.ExecuteReader())
                {
                    // An empty stack rolls back the unused transaction and yields null.
                    if (!reader.Read())
                    {
                        tx.Rollback();
                        return null;
                    }

                    // SQLite returns INTEGER values as Int64, hence the cast to long.
                    rowId = (long)reader["Id"];
                    byte[] bytes = (byte[])reader["Data"];
                    result = Deserialize(bytes);
                }

                // Deletes by the Id just read rather than re-querying the top, so only that row
                // goes.
                SqliteCommand deleteCmd = _connection.CreateCommand();
                deleteCmd.Transaction = tx;
                deleteCmd.CommandText = "DELETE FROM UndoHistory WHERE Id = @id";
                deleteCmd.Parameters.AddWithValue("@id", rowId);
                deleteCmd.ExecuteNonQuery();

                tx.Commit();
                return result;
            }
            catch
            {
                // Any failure, including a blob that fails to deserialize, rolls back; the row
                // stays on the stack and null is returned.
                tx.Rollback();
                return null;
            }
        }

        private int Count(string stackType)
        {
            SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM UndoHistory WHERE StackType = @stackType";
            cmd.Parameters.AddWithValue("@stackType", stackType);
            // COUNT(*) comes back as a 64-bit value and is converted to int here.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        private void Clear(string stackType)
        {
            SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM UndoHistory WHERE StackType = @stackType";
            cmd.Parameters.AddWithValue("@stackType", stackType);
            cmd.ExecuteNonQuery();
        }

        private List<string> PeekNames(string stackType)
        {
            List<string> names = new List<string>();

            SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT Name FROM UndoHistory
                WHERE StackType = @stackType
                ORDER BY Id DESC
            ";
            cmd.Parameters.AddWithValue("@stackType", stackType);

            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Example: pushing "A", "B", "C" to one stack yields ["C", "B", "A"].
                names.Add(reader["Name"].ToString() ?? "not set");
            }

            return names;
        }
        // Both methods return items WITHOUT removing them,
        // for preview/inspection purposes

        public IEnumerable<UndoItem> PeekUndos(int count)
     => PeekTop(UndoStack, count);

        public IEnumerable<UndoItem> PeekRedos(int count)
            => PeekTop(RedoStack, count);

        /// <summary>
        /// Decodes up to count items from the top of one stack, newest first, and leaves every row
        /// in place.
        /// </summary>
        private IEnumerable<UndoItem> PeekTop(
            string stackType, int count)
        {
            List<UndoItem> items = new List<UndoItem>();

            SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT Data FROM UndoHistory
                WHERE StackType = @stackType
                ORDER BY Id DESC
                LIMIT @count
            ";
            cmd.Parameters.AddWithValue("@stackType", stackType);
            // SQLite treats a negative LIMIT as no limit, so a negative count returns the whole
            // stack; zero returns an empty list.
            cmd.Parameters.AddWithValue("@count", count);

            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                byte[] bytes = (byte[])reader["Data"];
                UndoItem? item = Deserialize(bytes);
                // Null results from deserialization are skipped, so fewer than count items may
                // come back.
                if (item != null)
                    items.Add(item);
            }

            return items;
        }
        // ==========================================
        // DISPOSE
        // ==========================================
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool dispose)
        {
            if (isDisposed)
            {
                return;
            }
            // A shared connection stays open, because its lifetime belongs to whoever passed it
            // in.
            if (_connection != null && _ownsConnection)
            {
                _connection.Close();
                _connection.Dispose();
                // Clears pooled handles for this connection's connection string after disposal, so
                // the database file is released.
                SqliteConnection.ClearPool(_connection);
            }
            isDisposed = true;
        }
    }
}
