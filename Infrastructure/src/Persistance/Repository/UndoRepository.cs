/*
 * Keeps two bounded last-in-first-out stacks of undo items, Undo and Redo, as rows of one SQLite
 * table. Each row is tagged with its stack name and holds the item serialized with protobuf-net.
 * Row Id order gives stack order: the highest Id of a stack is its top, so a push inserts a row
 * and a pop reads and deletes the highest Id. Each push trims its stack to MaxHistory rows in the
 * same transaction. The repository either opens and owns its connection and builds its own type
 * model, or uses a caller's connection and model and leaves that connection open on dispose.
 */
using Infrastructure.Persistance.Serialization;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using ProtoBuf.Meta;
using DomainData.Project;

namespace Infrastructure.Persistance.Repository
{
    /// <summary>
    /// Stores UndoItems in a SQLite database using Protobuf serialization.
    /// Two stacks: Undo and Redo.
    /// </summary>
    public class UndoRepository : IDisposable
    {
        /// <summary>
        /// These values go into the StackType column; both stacks share one table and are told
        /// apart only by this text.
        /// </summary>
        private const string UndoStack = "Undo";
        private const string RedoStack = "Redo";
        public const int DefaultMaxHistory = 50;

        /// <summary>
        /// True only for a connection this class opened; Dispose closes the connection only when
        /// this is set.
        /// </summary>
        private readonly bool _ownsConnection;
        readonly SqliteConnection _dbConnection;
        private readonly RuntimeTypeModel _model;
        bool isDisposed;
        /// <summary>
        /// Rows kept per stack after each push; the setter rejects values below 1, so the trim
        /// query's offset is never negative.
        /// </summary>
        private int _maxHistory;

        public int MaxHistory
        {
            get => _maxHistory;
            set
            {
                ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
                _maxHistory = value;
            }
        }

        /// <summary>
        /// With useInMemory true, dbPath is ignored and a private in-memory database is used, whose
        /// rows last only as long as the owned connection.
        /// </summary>
        public UndoRepository(string dbPath, bool useInMemory = false)
            : this(CreateConnection(dbPath, useInMemory), CreateModel(), ownsConnection: true) { }
        /// <summary>
        /// The caller's connection must already be open, and it stays open after Dispose.
        /// </summary>
        public UndoRepository(SqliteConnection connection, RuntimeTypeModel model)
            : this(connection, model, ownsConnection: false) { }

        public UndoRepository(SqliteConnection connection, RuntimeTypeModel model, bool ownsConnection)
        {
            _dbConnection = connection;
            _model = model;
            // Goes through the property setter, so the default passes the same range check as
            // later values.
            MaxHistory = DefaultMaxHistory;
            InitializeDatabase();
            _ownsConnection = ownsConnection;
        }

        private static SqliteConnection CreateConnection(string dbPath, bool useInMemory)
        {
            SqliteConnection conn =
                new SqliteConnection(
                    useInMemory ? "Data Source=:memory:"
                                : $"Data Source={dbPath}"
                );
            conn.Open();
            return conn;
        }

        private static RuntimeTypeModel CreateModel()
        {
            // A separate model rather than the default one, so these registrations affect only
            // this repository's serialization.
            var model = RuntimeTypeModel.Create("CreateModel");
            EntityModel.DefineEntityMetaInfo(model);
            DrawingEntityModel.DefineEntityMetaInfo(model);
            UndoModel.DefineEntityMetaInfo(model);
            return model;
        }

        private void InitializeDatabase()
        {
            DbCommand cmd = (DbCommand)_dbConnection.CreateCommand();
            // IF NOT EXISTS lets the repository open an existing database and keep its rows.
            // AUTOINCREMENT keeps Ids rising and never reused, which the stack order depends on.
            // The index serves the per-stack queries.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS UndoHistory (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StackType TEXT NOT NULL,
                    Name TEXT NOT NULL,
                    Data BLOB NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_undo_stack_type
                    ON UndoHistory(StackType);
            ";
            cmd.ExecuteNonQuery();
        }

        // Returns pooled buffer and length — caller must return buffer to ArrayPool
        private (byte[] Buffer, int Length) SerializeToPool(UndoItem item)
        {
            // The size is unknown until serialization ends, so the item goes into a MemoryStream
            // first. GetBuffer can be longer than Length, so only Length bytes are copied, and
            // Rent may return an even larger array, so callers must use the returned Length.
            using (var ms = new MemoryStream())
            {
                _model.Serialize(ms, item);
                int length = (int)ms.Length;
                byte[] buffer = ArrayPool<byte>.Shared.Rent(length);
                Buffer.BlockCopy(ms.GetBuffer(), 0, buffer, 0, length);
                return (buffer, length);
            }
        }

        private UndoItem? Deserialize(byte[] bytes)
        {
            return ProtobufHelper<UndoItem>.ByteToObject(bytes, _model);
        }

        // --- Public API ---

        public void PushUndo(UndoItem item) => Push(item, UndoStack);
        public void PushRedo(UndoItem item) => Push(item, RedoStack);
        public UndoItem? PopUndo() => Pop(UndoStack);
        public UndoItem? PopRedo() => Pop(RedoStack);
        public int UndoCount => Count(UndoStack);
        public int RedoCount => Count(RedoStack);
        public void ClearUndo() => Clear(UndoStack);
        public void ClearRedo() => Clear(RedoStack);
        public List<string> PreviewUndo() => PeekNames(UndoStack);
        public List<string> PreviewRedo() => PeekNames(RedoStack);
        public IEnumerable<UndoItem> PeekUndos(int count) => PeekTop(UndoStack, count);
        public IEnumerable<UndoItem> PeekRedos(int count) => PeekTop(RedoStack, count);

        // --- Private ---

        private void Push(UndoItem item, string stackType)
        {
            // The pooled buffer is returned in finally even when the insert or trim throws; the
            // exception still reaches the caller, and the uncommitted transaction rolls back when
            // it is disposed.
            var (buffer, length) = SerializeToPool(item);

            try
            {
                using var transaction = _dbConnection.BeginTransaction();

            SqliteCommand cmd = _dbConnection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = @"
                    INSERT INTO UndoHistory (StackType, Name, Data)
                    VALUES (@stackType, @name, @data)
                ";
            cmd.Parameters.AddWithValue("@stackType", stackType);
            // Storing the name in its own column lets previews list names without deserializing
            // Data; a null name becomes "not set".
            cmd.Parameters.AddWithValue("@name", item.Name ?? "not set");

            var dataParam = cmd.CreateParameter();
            dataParam.ParameterName = "@data";
            // The range copies exactly length bytes into a new array, so trailing bytes of the
            // rented buffer are not stored.
            dataParam.Value = buffer[..length]; // exact subarray for SQLite
            cmd.Parameters.Add(dataParam);

            cmd.ExecuteNonQuery();

            SqliteCommand cmdDelete = _dbConnection.CreateCommand();
            cmdDelete.Transaction = transaction;
            // The subquery finds the Id of the MaxHistory-th newest row of this stack and deletes
            // every older row. With MaxHistory 50 the offset is 49: with 60 rows the ten oldest go
            // and 50 remain; with exactly 50 nothing is older than the cut-off; with fewer the
            // subquery yields NULL, the comparison is never true, and nothing is deleted.
            cmdDelete.CommandText = @"
                    DELETE FROM UndoHistory
                    WHERE StackType = @stackType
                      AND Id < (
                          SELECT Id FROM UndoHistory
                          WHERE StackType = @stackType
                          ORDER BY Id DESC
                          LIMIT 1 OFFSET @maxHistory
                      )
                ";
            cmdDelete.Parameters.AddWithValue("@stackType", stackType);
            cmdDelete.Parameters.AddWithValue("@maxHistory", MaxHistory - 1);
            cmdDelete.ExecuteNonQuery();

            // Insert and trim commit together, so a successful push never leaves its stack above
            // MaxHistory rows.
            transaction.Commit();
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer); // always return
            }
        }

        /// <summary>
        /// Reads the newest row of a stack and deletes it by Id in one transaction, so the item
        /// returned is the one removed. Returns null both for an empty stack and for any exception
        /// during the read, deserialization, delete or commit, and in that case the row stays.
        /// </summary>
        private UndoItem? Pop(string stackType)
        {
            using var transaction = _dbConnection.BeginTransaction();

            try
            {
                SqliteCommand cmdSelect = _dbConnection.CreateCommand();
                cmdSelect.Transaction = transaction;
                cmdSelect.CommandText = @"
                    SELECT Id, Data FROM UndoHistory
                    WHERE StackType = @stackType
                    ORDER BY Id DESC
                    LIMIT 1
                ";
                cmdSelect.Parameters.AddWithValue("@stackType", stackType);

                long id;
                UndoItem item;

                using (var reader = cmdSelect.ExecuteReader())
                {
                    // Empty stack: there is nothing to delete, so the transaction is rolled back
                    // and null is returned.
                    if (!reader.Read())
                    {
                        transaction.Rollback();
                        return null;
                    }

                    id = (long)reader["Id"];
                    byte[] data = (byte[])reader["Data"];
                    // The reader is closed when this block ends, before the delete runs on the
                    // same connection and transaction.
                    item = Deserialize(data)!;
                    // reader disposed here
                }

                SqliteCommand cmdDelete = _dbConnection.CreateCommand();
                cmdDelete.Transaction = transaction;
                cmdDelete.CommandText = "DELETE FROM UndoHistory WHERE Id = @id";
                cmdDelete.Parameters.AddWithValue("@id", id);
                cmdDelete.ExecuteNonQuery();

                transaction.Commit();
                return item;
            }
            catch
            {
                transaction.Rollback();
                return null;
            }
        }

        /// <summary>
        /// COUNT(*) comes back as a 64-bit integer, hence the conversion to int.
        /// </summary>
        private int Count(string stackType)
        {
            SqliteCommand cmd = _dbConnection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM UndoHistory WHERE StackType = @stackType";
            cmd.Parameters.AddWithValue("@stackType", stackType);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Deletes a whole stack without a transaction; rows of the other stack are untouched.
        /// </summary>
        private void Clear(string stackType)
        {
            SqliteCommand cmd = _dbConnection.CreateCommand();
            cmd.CommandText = "DELETE FROM UndoHistory WHERE StackType = @stackType";
            cmd.Parameters.AddWithValue("@stackType", stackType);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Lists every name on a stack, newest first, without deserializing any item, so the first
        /// entry belongs to the item the next pop would return.
        /// </summary>
        private List<string> PeekNames(string stackType)
        {
            var names = new List<string>();

            SqliteCommand cmd = _dbConnection.CreateCommand();
            cmd.CommandText = @"
                SELECT Name FROM UndoHistory
                WHERE StackType = @stackType
                ORDER BY Id DESC
            ";
            cmd.Parameters.AddWithValue("@stackType", stackType);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                names.Add(reader["Name"].ToString() ?? "not set");
            }

            return names;
        }

        /// <summary>
        /// Deserializes up to count items from the top, newest first, without removing them. Rows
        /// that deserialize to null are skipped, so fewer than count items can come back. A
        /// negative count means no limit in SQLite. The list is filled before returning, so the
        /// reader is closed when the method ends.
        /// </summary>
        private IEnumerable<UndoItem> PeekTop(string stackType, int count)
        {
            var items = new List<UndoItem>();

            SqliteCommand cmd = _dbConnection.CreateCommand();
            cmd.CommandText = @"
                SELECT Data FROM UndoHistory
                WHERE StackType = @stackType
                ORDER BY Id DESC
                LIMIT @count
            ";
            cmd.Parameters.AddWithValue("@stackType", stackType);
            cmd.Parameters.AddWithValue("@count", count);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                byte[] data = (byte[])reader["Data"];
                var item = Deserialize(data);
                if (item != null) items.Add(item);
            }

            return items;
        }

        public void Dispose()
        {
            Dispose(dispose: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool dispose)
        {
            // The isDisposed flag makes repeat calls do nothing.
            if (isDisposed) return;

            // A connection supplied by a caller is left open for its owner.
            if (_dbConnection != null && _ownsConnection)
            {
                _dbConnection.Close();
                _dbConnection.Dispose();
                // Clearing the pool keeps pooled connections from holding this database open after
                // the repository is disposed.
                SqliteConnection.ClearPool(_dbConnection);
            }

            isDisposed = true;
        }
    }
}
