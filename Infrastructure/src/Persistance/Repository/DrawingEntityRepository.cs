/*
 * Stores drawing entities of a fixed set of types in one SQLite table. Each entity is one row
 * keyed by its Guid text, with its protobuf bytes in Data, its runtime type's full name in
 * EntityType and, when valid, its bounding box in six nullable columns. Writes upsert or delete
 * inside transactions. Reads select rows by id, drawing, type or bounds and decode Data back into
 * objects. After loading, insert and arrangement entities get their referenced block definitions
 * from other rows of the same table, through a per-repository cache that saves of block
 * definitions and all deletes clear. The constructor builds the schema, so the connection must be
 * open first.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using Infrastructure.Persistance.Serialization;
using Microsoft.Data.Sqlite;
using ProtoBuf.Meta;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Infrastructure.Persistance.Repository
{
    // Database schema:
    // CREATE TABLE DrawingEntities (
    //     Id        TEXT PRIMARY KEY,
    //     DrawingId TEXT NOT NULL,
    //     EntityType TEXT NOT NULL,
    //     Data      BLOB NOT NULL,
    //     MinX      REAL, MinY REAL, MinZ REAL,
    //     MaxX      REAL, MaxY REAL, MaxZ REAL
    // );
    public class DrawingEntityRepository : IDisposable
    {
        /// <summary>
        /// Exact runtime types this repository stores and loads. HashSet&lt;Type&gt;.Contains
        /// compares types exactly, so a subclass of a listed type that is not itself listed is
        /// refused by Save and by every typed read.
        /// </summary>
        internal readonly HashSet<Type> _supportedTypes;
        // Batch size for SQL IN () clauses. SQLite's default bind-parameter
        // limit is 999 before 3.32 and 32766 since 3.32. We pick 900 for safety
        // against stale older libsqlite3 builds.
        private const int SqliteBatchSize = 900;
        /// <summary>
        /// Keyed by Type.FullName because that string is what the EntityType column holds. Untyped
        /// reads look the stored name up here. A name with no entry makes DeserializeEntity return
        /// null, and the row is left out of the result instead of raising an error.
        /// </summary>
        internal readonly Dictionary<string, Func<byte[], BaseDrawingEntity>> _deserializers;
        /// <summary>
        /// Maps each supported runtime type to a function that casts the base reference to that
        /// concrete type and encodes it with _model. The cast throws InvalidCastException if the
        /// function receives an entity of a different type.
        /// </summary>
        internal readonly Dictionary<Type, Func<BaseDrawingEntity, byte[]>> _serializers;
        /// <summary>
        /// Every command in this class runs on this single connection, including the statements
        /// inside the Save, Commit and Delete transactions.
        /// </summary>
        private readonly SqliteConnection _connection;
        /// <summary>
        /// True only for the path-based constructor. Dispose closes and disposes the connection
        /// only when this is set, so a connection supplied by the caller stays open for its owner.
        /// </summary>
        private readonly bool _ownsConnection;
        /// <summary>
        /// Protobuf type model used for both encoding and decoding. Rows written with one model can
        /// only be read back correctly by a model that describes the same types and fields.
        /// </summary>
        private readonly RuntimeTypeModel _model;
        /// <summary>
        /// Set by Dispose(bool) so that a second Dispose call returns at once.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Opens its own connection and builds a fresh type model, so this repository owns the
        /// connection and disposes it. When useInMemory is true, dbPath is ignored and the database
        /// lives only as long as that connection stays open.
        /// </summary>
        public DrawingEntityRepository(string dbPath, bool useInMemory = false)
            : this(CreateConnection(dbPath, useInMemory), CreateModel(), ownsConnection: true)
        { }

        /// <summary>
        /// Uses a connection and model supplied by the caller, who keeps ownership, so Dispose
        /// leaves this connection open. The connection must already be open, because the
        /// constructor runs the schema statements on it straight away.
        /// </summary>
        public DrawingEntityRepository(SqliteConnection connection, RuntimeTypeModel model)
            : this(connection, model, ownsConnection: false)
        { }

        /// <summary>
        /// Fills the supported-type set and the two codec maps, then creates the schema. All three
        /// collections list the same nineteen types. A new entity type must be added to each of
        /// them, or saves, typed reads and untyped reads will disagree about whether it is
        /// supported.
        /// </summary>
        public DrawingEntityRepository(SqliteConnection connection, RuntimeTypeModel model, bool ownsConnection)
        {
            _connection = connection;
            _model = model;

            _ownsConnection = ownsConnection;

            _supportedTypes = [
                typeof(Polyline3),
                typeof(BlockDefinition),
                typeof(BlockInsert),
                typeof(ProductInsert),
                typeof(Polygon),
                typeof(Mesh),
                typeof(RenderMesh),
                typeof(Region),
                typeof(EngineRegion),
                typeof(UserRegion),
                typeof(CalcGrid),
                typeof(Arrangement),
                typeof(RevitPolyline3),
                typeof(RevitText),
                typeof(View),
                typeof(ProjectExtents),
                typeof(WitnessLine),
                typeof(Point),
                typeof(Workplane),
            ];

            // Each lambda reads the _model field when it runs, not when it is built. The field is
            // readonly and assigned above, so every decode uses the model given to this
            // constructor.
            _deserializers = new Dictionary<string, Func<byte[], BaseDrawingEntity>>
            {
                [typeof(Polyline3).FullName!] = (bytes) => ProtobufHelper<Polyline3>.ByteToObject(bytes, _model),
                [typeof(BlockDefinition).FullName!] = (bytes) => ProtobufHelper<BlockDefinition>.ByteToObject(bytes, _model),
                [typeof(BlockInsert).FullName!] = (bytes) => ProtobufHelper<BlockInsert>.ByteToObject(bytes, _model),
                [typeof(ProductInsert).FullName!] = (bytes) => ProtobufHelper<ProductInsert>.ByteToObject(bytes, _model),
                [typeof(Polygon).FullName!] = (bytes) => ProtobufHelper<Polygon>.ByteToObject(bytes, _model),
                [typeof(Mesh).FullName!] = (bytes) => ProtobufHelper<Mesh>.ByteToObject(bytes, _model),
                [typeof(RenderMesh).FullName!] = (bytes) => ProtobufHelper<RenderMesh>.ByteToObject(bytes, _model),
                [typeof(Region).FullName!] = (bytes) => ProtobufHelper<Region>.ByteToObject(bytes, _model),
                [typeof(EngineRegion).FullName!] = (bytes) => ProtobufHelper<EngineRegion>.ByteToObject(bytes, _model),
                [typeof(UserRegion).FullName!] = (bytes) => ProtobufHelper<UserRegion>.ByteToObject(bytes, _model),
                [typeof(CalcGrid).FullName!] = (bytes) => ProtobufHelper<CalcGrid>.ByteToObject(bytes, _model),
                [typeof(Arrangement).FullName!] = (bytes) => ProtobufHelper<Arrangement>.ByteToObject(bytes, _model),
                [typeof(RevitPolyline3).FullName!] = (bytes) => ProtobufHelper<RevitPolyline3>.ByteToObject(bytes, _model),
                [typeof(RevitText).FullName!] = (bytes) => ProtobufHelper<RevitText>.ByteToObject(bytes, _model),
                [typeof(View).FullName!] = (bytes) => ProtobufHelper<View>.ByteToObject(bytes, _model),
                [typeof(ProjectExtents).FullName!] = (bytes) => ProtobufHelper<ProjectExtents>.ByteToObject(bytes, _model),
                [typeof(WitnessLine).FullName!] = (bytes) => ProtobufHelper<WitnessLine>.ByteToObject(bytes, _model),
                [typeof(Point).FullName!] = (bytes) => ProtobufHelper<Point>.ByteToObject(bytes, _model),
                [typeof(Workplane).FullName!] = (bytes) => ProtobufHelper<Workplane>.ByteToObject(bytes, _model),
            };

            _serializers = new Dictionary<Type, Func<BaseDrawingEntity, byte[]>>
            {
                [typeof(Polyline3)] = (e) => ProtobufHelper<Polyline3>.ToByteArray((Polyline3)e, _model),
                [typeof(BlockDefinition)] = (e) => ProtobufHelper<BlockDefinition>.ToByteArray((BlockDefinition)e, _model),
                [typeof(BlockInsert)] = (e) => ProtobufHelper<BlockInsert>.ToByteArray((BlockInsert)e, _model),
                [typeof(ProductInsert)] = (e) => ProtobufHelper<ProductInsert>.ToByteArray((ProductInsert)e, _model),
                [typeof(Polygon)] = (e) => ProtobufHelper<Polygon>.ToByteArray((Polygon)e, _model),
                [typeof(Mesh)] = (e) => ProtobufHelper<Mesh>.ToByteArray((Mesh)e, _model),
                [typeof(RenderMesh)] = (e) => ProtobufHelper<RenderMesh>.ToByteArray((RenderMesh)e, _model),
                [typeof(Region)] = (e) => ProtobufHelper<Region>.ToByteArray((Region)e, _model),
                [typeof(EngineRegion)] = (e) => ProtobufHelper<EngineRegion>.ToByteArray((EngineRegion)e, _model),
                [typeof(UserRegion)] = (e) => ProtobufHelper<UserRegion>.ToByteArray((UserRegion)e, _model),
                [typeof(CalcGrid)] = (e) => ProtobufHelper<CalcGrid>.ToByteArray((CalcGrid)e, _model),
                [typeof(Arrangement)] = (e) => ProtobufHelper<Arrangement>.ToByteArray((Arrangement)e, _model),
                [typeof(RevitPolyline3)] = (e) => ProtobufHelper<RevitPolyline3>.ToByteArray((RevitPolyline3)e, _model),
                [typeof(RevitText)] = (e) => ProtobufHelper<RevitText>.ToByteArray((RevitText)e, _model),
                [typeof(View)] = (e) => ProtobufHelper<View>.ToByteArray((View)e, _model),
                [typeof(ProjectExtents)] = (e) => ProtobufHelper<ProjectExtents>.ToByteArray((ProjectExtents)e, _model),
                [typeof(WitnessLine)] = (e) => ProtobufHelper<WitnessLine>.ToByteArray((WitnessLine)e, _model),
                [typeof(Point)] = (e) => ProtobufHelper<Point>.ToByteArray((Point)e, _model),
                [typeof(Workplane)] = (e) => ProtobufHelper<Workplane>.ToByteArray((Workplane)e, _model),
            };

            // Runs last, once the type maps exist. Because every statement uses IF NOT EXISTS,
            // opening a database file that already has the table and indexes changes nothing and
            // keeps its rows.
            InitializeDatabase();
        }

        #region Construction helpers

        /// <summary>
        /// An in-memory SQLite database belongs only to the connection that created it. Rows saved
        /// with useInMemory true are therefore lost when this connection is disposed.
        /// </summary>
        private static SqliteConnection CreateConnection(string dbPath, bool useInMemory)
        {
            var cs = useInMemory ? "Data Source=:memory:" : $"Data Source={dbPath}";
            var connection = new SqliteConnection(cs);
            // Opened here because the constructor executes commands immediately afterwards, and a
            // SqliteCommand can only run on an open connection.
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Registers the protobuf contracts from both the entity model and the drawing-entity model
        /// on a new RuntimeTypeModel instead of the shared default model. Changes to this
        /// repository's type configuration therefore stay separate from other code.
        /// </summary>
        private static RuntimeTypeModel CreateModel()
        {
            var model = RuntimeTypeModel.Create();
            EntityModel.DefineEntityMetaInfo(model);
            DrawingEntityModel.DefineEntityMetaInfo(model);
            return model;
        }

        /// <summary>
        /// Returns the repository's own set, not a copy. Adding or removing types through the
        /// returned set changes what Save and the typed reads accept.
        /// </summary>
        internal HashSet<Type> GetSupportedTypes() => _supportedTypes;

        #endregion

        #region Serialization helpers

        /// <summary>
        /// Encodes an entity with _model into an array rented from the shared ArrayPool and reports
        /// how many bytes are valid. Rent may return a larger array, so callers must use only the
        /// first length bytes and must Return the array when done. For example, a 37-byte encoding
        /// may come back in a 64-byte array with length 37. An unsupported type yields an empty
        /// array and length 0, which callers treat as nothing to store.
        /// </summary>
        private (byte[] buffer, int length) SerializeToPool(BaseDrawingEntity entity)
        {
            if (!_supportedTypes.Contains(entity.GetType()))
                return ([], 0);

            // The MemoryStream's internal buffer grows as protobuf writes and is usually longer
            // than Length. GetBuffer exposes that buffer without copying, and BlockCopy copies
            // only the written prefix into the rented array.
            using var ms = new MemoryStream();
            _model.Serialize(ms, entity);
            var length = (int)ms.Length;
            var buffer = ArrayPool<byte>.Shared.Rent(length);
            Buffer.BlockCopy(ms.GetBuffer(), 0, buffer, 0, length);
            return (buffer, length);
        }

        /// <summary>
        /// Resolves a stored EntityType name to its decoder. A null or empty name, or a name
        /// missing from _deserializers, gives null, so the calling read skips the row instead of
        /// failing.
        /// </summary>
        private BaseDrawingEntity? DeserializeEntity(string? entityTypeName, byte[] bytes)
        {
            if (string.IsNullOrEmpty(entityTypeName))
                return null;

            if (!_deserializers.TryGetValue(entityTypeName, out var deserializer))
                return null;

            return deserializer(bytes);
        }

        #endregion

        #region Database initialization

        private void InitializeDatabase()
        {
            var cmd = _connection.CreateCommand();
            // Creates the one table and three indexes in a single multi-statement command. The
            // composite bounds index starts with DrawingId and EntityType, matching the equality
            // tests in GetByDrawingIdAndBounds, and follows them with MinX and MaxX for that
            // query's range test on X.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS DrawingEntities (
                    Id TEXT PRIMARY KEY,
                    DrawingId TEXT NOT NULL,
                    EntityType TEXT NOT NULL,
                    Data BLOB NOT NULL,
                    MinX REAL,
                    MinY REAL,
                    MinZ REAL,
                    MaxX REAL,
                    MaxY REAL,
                    MaxZ REAL
                );
                CREATE INDEX IF NOT EXISTS idx_drawing 
                    ON DrawingEntities(DrawingId);
                CREATE INDEX IF NOT EXISTS idx_drawing_entities_type 
                    ON DrawingEntities(EntityType);
                CREATE INDEX IF NOT EXISTS idx_drawing_bounds
                    ON DrawingEntities(DrawingId, EntityType, MinX, MaxX);
            ";
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region Save

        /// <summary>
        /// Single-entity form. It passes through the array overload, so the same transaction, type
        /// check and cache handling apply, and the result is 0 or 1.
        /// </summary>
        public int Save(BaseDrawingEntity entity)
            => Save([entity]);

        /// <summary>
        /// Upserts every entity by Id in one transaction and returns how many insert statements
        /// ran. Null elements are skipped, and an unsupported type aborts the whole batch with
        /// NotSupportedException. INSERT OR REPLACE keys on the Id primary key, so saving an
        /// existing Id overwrites all its columns, including DrawingId and EntityType. For example,
        /// [a, null, a2], where a and a2 share an Id, returns 2 and leaves a2 stored.
        /// </summary>
        public int Save(BaseDrawingEntity[] entities)
        {
            if (entities == null || entities.Length == 0)
                return 0;

            // Cached block definitions for the ids being saved are dropped before any write, so
            // later reads decode the new bytes instead of returning the old object. The entries
            // are dropped whether or not the transaction goes on to commit.
            foreach (var e in entities)
                if (e is BlockDefinition bd)
                    _blockDefCache.Remove(bd.Id);

            var count = 0;
            // The whole batch is one transaction. Any exception rolls back every row and
            // reaches the caller.
            using var transaction = _connection.BeginTransaction();
            try
            {
                var cmd = _connection.CreateCommand();
                // The command must name the transaction, because Microsoft.Data.Sqlite refuses to
                // execute a command without it while its connection has a transaction pending.
                cmd.Transaction = transaction;
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO DrawingEntities 
                    (Id, DrawingId, EntityType, Data, MinX, MinY, MinZ, MaxX, MaxY, MaxZ)
                    VALUES (@id, @drawingId, @type, @data, @minX, @minY, @minZ, @maxX, @maxY, @maxZ)
                ";

                // One command is reused for every row. Its ten parameters are created once, and
                // only their values change for each entity. Each parameter name must match a
                // placeholder in the statement, or execution fails for the missing value.
                var idParam = cmd.CreateParameter();
                idParam.ParameterName = "@id";
                cmd.Parameters.Add(idParam);
                var drawingIdParam = cmd.CreateParameter();
                drawingIdParam.ParameterName = "@drawingId";
                cmd.Parameters.Add(drawingIdParam);
                var typeParam = cmd.CreateParameter();
                typeParam.ParameterName = "@type";
                cmd.Parameters.Add(typeParam);
                var dataParam = cmd.CreateParameter();
                dataParam.ParameterName = "@data";
                cmd.Parameters.Add(dataParam);
                var minXParam = cmd.CreateParameter(); minXParam.ParameterName = "@minX"; cmd.Parameters.Add(minXParam);
                var minYParam = cmd.CreateParameter(); minYParam.ParameterName = "@minY"; cmd.Parameters.Add(minYParam);
                var minZParam = cmd.CreateParameter(); minZParam.ParameterName = "@minZ"; cmd.Parameters.Add(minZParam);
                var maxXParam = cmd.CreateParameter(); maxXParam.ParameterName = "@maxX"; cmd.Parameters.Add(maxXParam);
                var maxYParam = cmd.CreateParameter(); maxYParam.ParameterName = "@maxY"; cmd.Parameters.Add(maxYParam);
                var maxZParam = cmd.CreateParameter(); maxZParam.ParameterName = "@maxZ"; cmd.Parameters.Add(maxZParam);

                foreach (var entity in entities)
                {
                    if (entity == null) continue;

                    var entityType = entity.GetType();

                    // Checked here, before serialization, so that an unsupported type stops the
                    // batch with its name in the message. Without this check SerializeToPool would
                    // return length 0 and the entity would simply be skipped.
                    if (!_supportedTypes.Contains(entityType))
                    {
                        transaction.Rollback();
                        throw new NotSupportedException("Type of " + entityType.FullName + " is not supported for saving in DrawingEntityRepository.");
                    }

                    var (buffer, length) = SerializeToPool(entity);
                    // Reached only when a supported entity encodes to zero bytes. Such an entity
                    // is neither written nor counted.
                    if (length == 0) continue;

                    // The finally block returns the rented array even when the insert throws, so a
                    // failed batch gives every buffer back to the pool.
                    try
                    {
                        // Ids are stored as Guid.ToString() text, the default hyphenated form.
                        // Every lookup in this class formats Guids the same way, which the text
                        // equality tests on Id and DrawingId depend on.
                        idParam.Value = entity.Id.ToString();
                        drawingIdParam.Value = entity.DrawingId.ToString();
                        typeParam.Value = entityType.FullName;
                        // The range creates a new array holding exactly length bytes. The rented
                        // array may be longer than the encoding, and it goes back to the pool in
                        // the finally below, where other code may reuse and overwrite it.
                        dataParam.Value = buffer[..length];

                        // Sets the six bound columns from the entity's box, or all six to NULL
                        // when it has no valid box.
                        SetBoundsParams(entity, minXParam, minYParam, minZParam, maxXParam, maxYParam, maxZParam);

                        cmd.ExecuteNonQuery();
                        count++;
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(buffer);
                    }
                }
                // Committed only after every entity has been written, so count matches the rows in
                // the committed batch.
                transaction.Commit();
                return count;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Atomically upsert <paramref name="toSave"/> and delete <paramref name="toDelete"/> inside a single
        /// SQLite transaction.
        ///
        /// If <paramref name="externalTransaction"/> is non-null the repository <b>does not commit</b> the
        /// transaction — the caller owns commit/rollback (e.g. for multi-table atomic updates such as
        /// moving an arrangement's source between drawings).
        /// </summary>
        public (int added, int deleted) Commit(
            BaseDrawingEntity[]? toSave,
            Guid[]? toDelete,
            SqliteTransaction? externalTransaction = null)
        {
            // A null array and an empty array both mean nothing to do. When neither list has
            // items, the method returns (0, 0) without touching the database or opening a
            // transaction.
            var hasSave = toSave is { Length: > 0 };
            var hasDelete = toDelete is { Length: > 0 };

            if (!hasSave && !hasDelete)
                return (0, 0);

            // Cache entries for saved block definitions, and for every id to be deleted, are
            // dropped up front. Deleted ids are removed whatever their type, because a Guid alone
            // does not show whether it named a block definition, and removing an absent key has no
            // effect.
            if (hasSave)
            {
                foreach (var e in toSave!)
                    if (e is BlockDefinition bd)
                        _blockDefCache.Remove(bd.Id);
            }
            if (hasDelete)
            {
                foreach (var id in toDelete!)
                    _blockDefCache.Remove(id);
            }

            var added = 0;
            var deleted = 0;

            // A transaction is opened here only when the caller passed none. Otherwise
            // ownedTransaction stays null, and the commit, rollback and dispose below all act on
            // ownedTransaction alone, so this method never ends a transaction it did not open.
            var ownedTransaction = externalTransaction is null
                ? _connection.BeginTransaction()
                : null;
            try
            {
                // tx is the caller's transaction when one was given, otherwise the one opened
                // above. Every command in both phases is attached to it, so a caller's transaction
                // must belong to _connection.
                var tx = (SqliteTransaction)(externalTransaction ?? ownedTransaction!);

                // Saves run before deletes, so an id that appears in both lists ends up deleted,
                // and it counts in both totals. For example, toSave [x] with toDelete [x.Id]
                // returns (1, 1) and leaves no row for x.
                if (hasSave)
                {
                    var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
                        INSERT OR REPLACE INTO DrawingEntities 
                        (Id, DrawingId, EntityType, Data, MinX, MinY, MinZ, MaxX, MaxY, MaxZ)
                        VALUES (@id, @drawingId, @type, @data, @minX, @minY, @minZ, @maxX, @maxY, @maxZ)
                    ";

                    var idParam = cmd.CreateParameter(); idParam.ParameterName = "@id"; cmd.Parameters.Add(idParam);
                    var drawingIdParam = cmd.CreateParameter(); drawingIdParam.ParameterName = "@drawingId"; cmd.Parameters.Add(drawingIdParam);
                    var typeParam = cmd.CreateParameter(); typeParam.ParameterName = "@type"; cmd.Parameters.Add(typeParam);
                    var dataParam = cmd.CreateParameter(); dataParam.ParameterName = "@data"; cmd.Parameters.Add(dataParam);
                    var minXParam = cmd.CreateParameter(); minXParam.ParameterName = "@minX"; cmd.Parameters.Add(minXParam);
                    var minYParam = cmd.CreateParameter(); minYParam.ParameterName = "@minY"; cmd.Parameters.Add(minYParam);
                    var minZParam = cmd.CreateParameter(); minZParam.ParameterName = "@minZ"; cmd.Parameters.Add(minZParam);
                    var maxXParam = cmd.CreateParameter(); maxXParam.ParameterName = "@maxX"; cmd.Parameters.Add(maxXParam);
                    var maxYParam = cmd.CreateParameter(); maxYParam.ParameterName = "@maxY"; cmd.Parameters.Add(maxYParam);
                    var maxZParam = cmd.CreateParameter(); maxZParam.ParameterName = "@maxZ"; cmd.Parameters.Add(maxZParam);

                    foreach (var entity in toSave!)
                    {
                        if (entity == null) continue;

                        var entityType = entity.GetType();
                        if (!_supportedTypes.Contains(entityType)) continue; // silently skip unsupported

                        var (buffer, length) = SerializeToPool(entity);
                        if (length == 0) continue;

                        try
                        {
                            idParam.Value = entity.Id.ToString();
                            drawingIdParam.Value = entity.DrawingId.ToString();
                            typeParam.Value = entityType.FullName;
                            dataParam.Value = buffer[..length];

                            SetBoundsParams(entity, minXParam, minYParam, minZParam, maxXParam, maxYParam, maxZParam);

                            cmd.ExecuteNonQuery();
                            added++;
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                        }
                    }
                }

                if (hasDelete)
                {
                    // SQLite limits the number of bind parameters per statement (default 999, max 32766).
                    // Chunk the IN (...) clause into batches of <= SqliteBatchSize to stay within the limit.
                    for (var offset = 0; offset < toDelete!.Length; offset += SqliteBatchSize)
                    {
                        // For example, 2,000 ids run as three statements, at offsets 0, 900 and
                        // 1800, binding 900, 900 and 200 parameters. Parameter names start again
                        // at @id0 in each batch, because each batch builds a fresh command.
                        var batchCount = Math.Min(SqliteBatchSize, toDelete.Length - offset);
                        var paramNames = new List<string>(batchCount);

                        var cmd = _connection.CreateCommand();
                        cmd.Transaction = tx;
                        for (var j = 0; j < batchCount; j++)
                        {
                            var paramName = $"@id{j}";
                            paramNames.Add(paramName);
                            cmd.Parameters.AddWithValue(paramName, toDelete[offset + j].ToString());
                        }
                        cmd.CommandText =
                            "DELETE FROM DrawingEntities WHERE Id IN (" + string.Join(",", paramNames) + ")";
                        // ExecuteNonQuery reports the rows actually removed, so an id with no row
                        // adds nothing. Three ids of which one has no row add 2.
                        deleted += cmd.ExecuteNonQuery();
                    }
                }

                // Only a transaction opened here is committed. With an external transaction, the
                // writes stay pending until the caller commits, and a rollback by the caller
                // undoes them.
                if (ownedTransaction is not null)
                    tx.Commit();

                return (added, deleted);
            }
            catch
            {
                // Rolls back only a transaction opened here. An external transaction is left for
                // the caller to roll back, and the statements already run inside it remain pending
                // until the caller acts.
                ownedTransaction?.Rollback();
                throw;
            }
            finally
            {
                // Releases a transaction opened here, whether it was committed or rolled back.
                // With an external transaction there is nothing to dispose.
                ownedTransaction?.Dispose();
            }
        }

        #endregion

        #region Block definition helpers

        /// <summary>
        /// Decoded BlockDefinition objects by id. Reads fill it, and this class removes entries for
        /// saved block definitions and deleted ids. Lookups return the cached object itself rather
        /// than decoding again. Writes made through another repository instance or another
        /// connection do not clear it.
        /// </summary>
        private readonly Dictionary<Guid, BlockDefinition> _blockDefCache = new();

        /// <summary>
        /// Get a BlockDefinition by its ID, using a per-repository cache to avoid re-deserializing
        /// the same BlockDefinition BLOB on repeated calls.
        /// </summary>
        private BlockDefinition? GetBlockDefinitionById(Guid? id)
        {
            // A null id returns null without a query. A cache hit skips both the query and the
            // protobuf decode.
            if (id is null) return null;
            if (_blockDefCache.TryGetValue(id.Value, out var cached))
                return cached;

            var cmd = _connection.CreateCommand();
            // EntityType is matched as well, so a row with this id that holds some other kind of
            // entity is not decoded as a block definition.
            cmd.CommandText = @"
                SELECT Data FROM DrawingEntities 
                WHERE Id = @id AND EntityType = @type
            ";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@type", typeof(BlockDefinition).FullName);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var blockDef = ProtobufHelper<BlockDefinition>.ByteToObject((byte[])reader["Data"], _model);
                // Only successful decodes are cached. A missing row is not cached, so a later
                // lookup of the same id queries again.
                if (blockDef != null)
                    _blockDefCache[id.Value] = blockDef;
                return blockDef;
            }
            return null;
        }

        /// <summary>
        /// Batch-fetch multiple BlockDefinitions by IDs.
        /// </summary>
        private Dictionary<Guid, BlockDefinition> GetBlockDefinitionsByIds(IEnumerable<Guid> ids)
        {
            var result = new Dictionary<Guid, BlockDefinition>();
            // Guid.Empty is dropped and duplicates are removed before any query, so each id binds
            // at most one parameter. For example, [a, Guid.Empty, a, b] becomes [a, b].
            var idList = ids.Where(id => id != Guid.Empty).Distinct().ToList();
            if (idList.Count == 0)
                return result;

            // Separate cached from database-fetch candidates.
            // Use a per-repository cache to avoid re-deserializing the same BlockDefinition BLOB.
            var dbFetch = new List<Guid>(idList.Count);
            // Cache hits go straight into the result, and only misses are sent to the database.
            foreach (var id in idList)
            {
                if (_blockDefCache.TryGetValue(id, out var cached))
                    result[id] = cached;
                else
                    dbFetch.Add(id);
            }

            if (dbFetch.Count == 0)
                return result;

            // Deserialize fresh and store in cache.
            // Chunk into batches of <= SqliteBatchSize to stay within SQLite's bind parameter limit.
            for (var offset = 0; offset < dbFetch.Count; offset += SqliteBatchSize)
            {
                // Each batch binds up to SqliteBatchSize id parameters plus the one @type
                // parameter.
                var batchCount = Math.Min(SqliteBatchSize, dbFetch.Count - offset);
                var paramNames = new List<string>(batchCount);

                var cmd = _connection.CreateCommand();
                for (var j = 0; j < batchCount; j++)
                {
                    var paramName = $"@id{j}";
                    paramNames.Add(paramName);
                    cmd.Parameters.AddWithValue(paramName, dbFetch[offset + j].ToString());
                }
                // The IN list is built only from the generated parameter names, so the ids
                // themselves are always passed as bound values, never placed in the SQL text.
                cmd.CommandText = @"
                    SELECT Id, Data FROM DrawingEntities 
                    WHERE Id IN (" + string.Join(",", paramNames) + @") AND EntityType = @type
                ";
                cmd.Parameters.AddWithValue("@type", typeof(BlockDefinition).FullName);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // The Id text is parsed back into a Guid to key the result and the cache. A
                    // row whose Id does not parse is skipped. Ids that were requested but not
                    // found are simply absent from the returned dictionary.
                    var idStr = reader["Id"]?.ToString();
                    if (idStr != null && Guid.TryParse(idStr, out var parsedId))
                    {
                        var blockDef = ProtobufHelper<BlockDefinition>.ByteToObject((byte[])reader["Data"], _model);
                        if (blockDef != null)
                        {
                            result[parsedId] = blockDef;
                            _blockDefCache[parsedId] = blockDef;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// When the id is null, Guid.Empty or has no matching row, the insert keeps whatever
        /// BlockDefinition it had after decoding.
        /// </summary>
        private void PopulateBlockDefinition(BlockInsert blockInsert)
        {
            if (blockInsert.BlockDefinitionId is { } idValue && idValue != Guid.Empty)
            {
                var blockDef = GetBlockDefinitionById(idValue);
                if (blockDef != null)
                    blockInsert.BlockDefinition = blockDef;
            }
        }

        /// <summary>
        /// Batch form. It collects the distinct referenced ids from all inserts, loads them with
        /// one call to GetBlockDefinitionsByIds, then assigns each insert its definition. Inserts
        /// whose id has no stored row keep their decoded value.
        /// </summary>
        private void PopulateBlockDefinitions(IEnumerable<BlockInsert> blockInserts)
        {
            // ToList enumerates the filtered inserts once, because the list is walked twice below
            // and the input is often a lazy OfType or Cast query.
            var withIds = blockInserts.Where(bi => bi.BlockDefinitionId is not null && bi.BlockDefinitionId != Guid.Empty).ToList();
            if (withIds.Count == 0)
                return;

            var ids = withIds.Select(bi => bi.BlockDefinitionId!.Value).Distinct();
            var blockDefs = GetBlockDefinitionsByIds(ids);

            foreach (var bi in withIds)
            {
                if (blockDefs.TryGetValue(bi.BlockDefinitionId!.Value, out var blockDef))
                    bi.BlockDefinition = blockDef;
            }
        }

        /// <summary>
        /// Same lookup as PopulateBlockDefinition, applied to the photometric web reference, which
        /// is also stored as a BlockDefinition row.
        /// </summary>
        private void PopulatePhotometricWebBlockDefinition(ProductInsert productInsert)
        {
            if (productInsert.PhotometricWebBlockDefinitionId is { } idValue && idValue != Guid.Empty)
            {
                var blockDef = GetBlockDefinitionById(idValue);
                if (blockDef != null)
                    productInsert.PhotometricWeb = blockDef;
            }
        }

        /// <summary>
        /// Batch form of the photometric web lookup: distinct ids from all product inserts are
        /// loaded with one call and assigned back. Inserts without a match keep their decoded
        /// value.
        /// </summary>
        private void PopulatePhotometricWebBlockDefinitions(IEnumerable<ProductInsert> productInserts)
        {
            var withIds = productInserts.Where(pi => pi.PhotometricWebBlockDefinitionId is not null && pi.PhotometricWebBlockDefinitionId != Guid.Empty).ToList();
            if (withIds.Count == 0)
                return;

            var ids = withIds.Select(pi => pi.PhotometricWebBlockDefinitionId!.Value).Distinct();
            var blockDefs = GetBlockDefinitionsByIds(ids);

            foreach (var pi in withIds)
            {
                if (blockDefs.TryGetValue(pi.PhotometricWebBlockDefinitionId!.Value, out var blockDef))
                    pi.PhotometricWeb = blockDef;
            }
        }

        /// <summary>
        /// For a block-insert source, the definition is looked up and passed to the arrangement
        /// even when it is not found, in which case null is passed. Photometric web ids from a
        /// product-insert source and from every product-insert instance are gathered into a set and
        /// loaded with one batched call. That call is skipped when the set is empty.
        /// </summary>
        private void PopulateArrangementBlockDefinitions(Arrangement arrangement)
        {
            if (arrangement.Source is BlockInsert blockInsert)
            {
                // GetBlockDefinitionById returns null for a null id without running a query.
                var blockDef = GetBlockDefinitionById(blockInsert.BlockDefinitionId);
                arrangement.PopulateBlockDefinitions(blockDef);
            }

            var photometricWebIds = new HashSet<Guid>();
            if (arrangement.Source is ProductInsert sourceInsert)
            {
                if (sourceInsert.PhotometricWebBlockDefinitionId is { } idValue && idValue != Guid.Empty)
                    photometricWebIds.Add(idValue);
            }

            foreach (var instance in arrangement.GetInstances())
            {
                if (instance is ProductInsert productInsert)
                {
                    if (productInsert.PhotometricWebBlockDefinitionId is { } idValue && idValue != Guid.Empty)
                        photometricWebIds.Add(idValue);
                }
            }

            if (photometricWebIds.Count > 0)
            {
                var photometricWebs = GetBlockDefinitionsByIds(photometricWebIds);
                arrangement.PopulatePhotometricWebs(photometricWebs);
            }
        }

        /// <summary>
        /// Batch form for many arrangements. Two passes collect block definition ids and
        /// photometric web ids across all arrangements, each set is loaded with one call to
        /// GetBlockDefinitionsByIds, and a third pass hands the results over. For example, ten
        /// arrangements that share one source definition load that id once instead of ten times.
        /// </summary>
        private void PopulateArrangementBlockDefinitions(IEnumerable<Arrangement> arrangements)
        {
            // Materialized so the three passes below read the same arrangements and a lazy input
            // is enumerated only once.
            var arrangementList = arrangements.ToList();
            if (arrangementList.Count == 0)
                return;

            // Collect all BlockDefinition IDs that need to be fetched (batch query for BlockInsert sources)
            var blockDefIds = new HashSet<Guid>();
            foreach (var arrangement in arrangementList)
            {
                // Ids from BlockInsert instances join the same set as source ids, so they are
                // loaded, and cached, by the same call.
                if (arrangement.Source is BlockInsert blockInsert && blockInsert.BlockDefinitionId is not null && blockInsert.BlockDefinitionId != Guid.Empty)
                    blockDefIds.Add(blockInsert.BlockDefinitionId!.Value);
                foreach (var instance in arrangement.GetInstances())
                {
                    if (instance is BlockInsert bi && bi.BlockDefinitionId is not null && bi.BlockDefinitionId != Guid.Empty)
                        blockDefIds.Add(bi.BlockDefinitionId!.Value);
                }
            }

            // If no arrangement has a BlockInsert source or BlockInsert instance, no block
            // definitions are fetched, but photometric webs are still collected below.
            var blockDefs = blockDefIds.Count > 0
                ? GetBlockDefinitionsByIds(blockDefIds)
                : new Dictionary<Guid, BlockDefinition>();

            // Collect all PhotometricWeb BlockDefinition IDs
            var photometricWebIds = new HashSet<Guid>();
            foreach (var arrangement in arrangementList)
            {
                if (arrangement.Source is ProductInsert sourceInsert && sourceInsert.PhotometricWebBlockDefinitionId is not null && sourceInsert.PhotometricWebBlockDefinitionId != Guid.Empty)
                    photometricWebIds.Add(sourceInsert.PhotometricWebBlockDefinitionId!.Value);
                foreach (var instance in arrangement.GetInstances())
                {
                    if (instance is ProductInsert pi && pi.PhotometricWebBlockDefinitionId is not null && pi.PhotometricWebBlockDefinitionId != Guid.Empty)
                        photometricWebIds.Add(pi.PhotometricWebBlockDefinitionId!.Value);
                }
            }

            var photometricWebs = photometricWebIds.Count > 0
                ? GetBlockDefinitionsByIds(photometricWebIds)
                : new Dictionary<Guid, BlockDefinition>();

            foreach (var arrangement in arrangementList)
            {
                // An arrangement whose source has a null id is skipped here, while a source whose
                // definition was not found receives null. Every arrangement receives the whole
                // photometric web dictionary gathered across all arrangements, not only the ids it
                // referenced.
                if (arrangement.Source is BlockInsert blockInsert && blockInsert.BlockDefinitionId is not null)
                    arrangement.PopulateBlockDefinitions(blockDefs.TryGetValue(blockInsert.BlockDefinitionId.Value, out var blockDef) ? blockDef : null);

                if (photometricWebs.Count > 0)
                    arrangement.PopulatePhotometricWebs(photometricWebs);
            }
        }

        #endregion

        #region Get by ID

        /// <summary>
        /// Typed Get. Returns null if no row exists at the given id, or if the row's stored entity
        /// type does not match <typeparamref name="T"/>.
        /// </summary>
        /// <remarks>
        /// This hides true "cast failed" cases — a non-null return is guaranteed to be of type
        /// <typeparamref name="T"/>. If you genuinely need to detect a type mismatch, check
        /// <see cref="GetById(Guid)"/> against the concrete type afterwards.
        /// </remarks>
        public T? GetById<T>(Guid id) where T : BaseDrawingEntity
        {
            // An unsupported T returns null without touching the database.
            var type = typeof(T);
            if (!_supportedTypes.Contains(type))
                return null;

            var cmd = _connection.CreateCommand();
            // Matching EntityType against T's full name limits the result to rows stored as
            // exactly T. A row stored under a subclass's name is not returned.
            cmd.CommandText = @"
                SELECT Data FROM DrawingEntities 
                WHERE Id = @id AND EntityType = @type
            ";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@type", type.FullName);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // Decoding directly to T is valid here because the WHERE clause has already
                // matched the stored type name.
                var entity = ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);
                // References stored by id are resolved after decoding. A BlockInsert gets its
                // definition and, if it is a ProductInsert, its photometric web. An Arrangement
                // gets both kinds through its own helper.
                if (entity is BlockInsert blockInsert)
                {
                    PopulateBlockDefinition(blockInsert);
                    if (blockInsert is ProductInsert productInsert)
                        PopulatePhotometricWebBlockDefinition(productInsert);
                }
                else if (entity is Arrangement arrangement)
                {
                    PopulateArrangementBlockDefinitions(arrangement);
                }
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Untyped Get. Reads the row's stored <c>EntityType</c> and deserializes into the matching
        /// concrete type (e.g. a row whose EntityType is "...BlockInsert" returns a BlockInsert).
        /// </summary>
        public BaseDrawingEntity? GetById(Guid id)
        {
            // No type filter is applied. The stored EntityType chooses the decoder, and a name
            // missing from _deserializers gives null, the same result as a missing row.
            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT EntityType, Data FROM DrawingEntities 
                WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var entityType = reader["EntityType"].ToString();
                var data = (byte[])reader["Data"];
                var entity = DeserializeEntity(entityType, data);
                // Same resolution of stored references after loading as in the typed form.
                if (entity is BlockInsert blockInsert)
                {
                    PopulateBlockDefinition(blockInsert);
                    if (blockInsert is ProductInsert productInsert)
                        PopulatePhotometricWebBlockDefinition(productInsert);
                }
                else if (entity is Arrangement arrangement)
                {
                    PopulateArrangementBlockDefinitions(arrangement);
                }
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Fetches many entities by id in a single query. Missing ids are silently omitted from
        /// the result. Same per-row deserialization contract as <c>GetById(Guid)</c>: returns
        /// the concrete deserialized type per the row's stored <c>EntityType</c>.
        /// </summary>
        public IEnumerable<BaseDrawingEntity> GetById(Guid[] ids)
        {
            // A null or empty array returns an empty collection without running a query.
            if (ids == null || ids.Length == 0)
                return [];

            // Chunk into batches of <= SqliteBatchSize to stay within SQLite's bind parameter limit (default 999 / max 32766).
            var entities = new List<BaseDrawingEntity>();
            // There is no ORDER BY, so results are not in the order of ids. Within one batch IN
            // matches each row once, but an id repeated in two batches is returned once per batch.
            // For example, the same id at positions 0 and 1500 of a 2,000-element array appears
            // twice.
            for (var offset = 0; offset < ids.Length; offset += SqliteBatchSize)
            {
                var batchCount = Math.Min(SqliteBatchSize, ids.Length - offset);
                var paramNames = new List<string>(batchCount);

                var cmd = _connection.CreateCommand();
                for (var j = 0; j < batchCount; j++)
                {
                    var paramName = $"@id{j}";
                    paramNames.Add(paramName);
                    cmd.Parameters.AddWithValue(paramName, ids[offset + j].ToString());
                }
                cmd.CommandText = @"
                    SELECT EntityType, Data FROM DrawingEntities 
                    WHERE Id IN (" + string.Join(",", paramNames) + ")";

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var entityType = reader["EntityType"].ToString();
                    var data = (byte[])reader["Data"];
                    var entity = DeserializeEntity(entityType, data);
                    if (entity != null)
                        entities.Add(entity);
                }
            }
            // References are resolved once, after all batches have run, so every entity shares the
            // same combined lookups instead of querying row by row. OfType also yields instances
            // of derived types.
            PopulateBlockDefinitions(entities.OfType<BlockInsert>());
            PopulatePhotometricWebBlockDefinitions(entities.OfType<ProductInsert>());
            PopulateArrangementBlockDefinitions(entities.OfType<Arrangement>());
            return entities;
        }

        #endregion

        #region Get by drawing

        /// <summary>
        /// Typed: returns rows where DrawingId equals and stored type matches. Like
        /// <see cref="GetById{T}(Guid)"/>, this always returns instances of <typeparamref name="T"/>
        /// — there is no "type did not match" failure mode here because the WHERE clause already
        /// filtered to the requested type.
        /// </summary>
        public IEnumerable<T> GetByDrawingId<T>(Guid drawingId) where T : BaseDrawingEntity
        {
            // An unsupported T returns an empty collection without a query.
            var type = typeof(T);
            if (!_supportedTypes.Contains(type))
                return [];

            var entities = new List<T>();

            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT Data FROM DrawingEntities 
                WHERE DrawingId = @drawingId AND EntityType = @type
            ";
            cmd.Parameters.AddWithValue("@drawingId", drawingId.ToString());
            cmd.Parameters.AddWithValue("@type", type.FullName);

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var entity = ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);
                    if (entity is not null)
                        entities.Add(entity);
                }
            }

            // The resolution steps are chosen from T rather than from each row. This is valid
            // because the query returned only rows stored as exactly T, so every Cast succeeds.
            if (typeof(BlockInsert).IsAssignableFrom(type))
            {
                PopulateBlockDefinitions(entities.Cast<BlockInsert>());
                if (typeof(ProductInsert).IsAssignableFrom(type))
                    PopulatePhotometricWebBlockDefinitions(entities.Cast<ProductInsert>());
            }
            else if (typeof(Arrangement).IsAssignableFrom(type))
                PopulateArrangementBlockDefinitions(entities.Cast<Arrangement>());

            return entities;
        }

        /// <summary>
        /// Typed range-filtered Get: returns rows where DrawingId
        /// equals and stored EntityType matches, AND (no stored bounds OR stored bounds intersect
        /// the query <paramref name="bounds"/>).
        /// </summary>
        /// <remarks>
        /// See <see cref="GetById{T}(Guid)"/> — same typed-cast semantics.
        /// </remarks>
        public IEnumerable<T> GetByDrawingIdAndBounds<T>(Guid drawingId, BoundingBox bounds) where T : BaseDrawingEntity
        {
            // An unsupported T returns an empty collection without a query.
            var type = typeof(T);
            if (!_supportedTypes.Contains(type))
                return [];

            var entities = new List<T>();

            var cmd = _connection.CreateCommand();
            // Standard axis-aligned overlap test: two boxes intersect when, on every axis, each
            // box's max is at least the other's min. The comparisons are inclusive, so touching
            // boxes match. For example, a stored X range [2, 5] against a query X range [4, 10]
            // passes (5 >= 4 and 2 <= 10), while [11, 12] fails because 11 <= 10 is false.
            cmd.CommandText = @"
                    SELECT Data FROM DrawingEntities 
                    WHERE DrawingId = @drawingId AND EntityType = @type
                      AND (MinX IS NULL OR (
                           MaxX >= @qMinX AND MinX <= @qMaxX
                           AND MaxY >= @qMinY AND MinY <= @qMaxY
                           AND MaxZ >= @qMinZ AND MinZ <= @qMaxZ))
                ";
            // Rows with MinX NULL are those saved without a valid box, and they are always
            // returned. SetBoundsParams writes the six columns as a group, so testing MinX alone
            // covers all of them.
            cmd.Parameters.AddWithValue("@drawingId", drawingId.ToString());
            cmd.Parameters.AddWithValue("@type", type.FullName);
            cmd.Parameters.AddWithValue("@qMinX", bounds.Min.X);
            cmd.Parameters.AddWithValue("@qMinY", bounds.Min.Y);
            cmd.Parameters.AddWithValue("@qMinZ", bounds.Min.Z);
            cmd.Parameters.AddWithValue("@qMaxX", bounds.Max.X);
            cmd.Parameters.AddWithValue("@qMaxY", bounds.Max.Y);
            cmd.Parameters.AddWithValue("@qMaxZ", bounds.Max.Z);

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Decoding directly to T is valid because the WHERE clause matched the stored
                    // type name exactly. Resolution afterwards follows the same steps as
                    // GetByDrawingId<T>.
                    var entity = ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);
                    if (entity is not null)
                        entities.Add(entity);
                }
            }

            if (typeof(BlockInsert).IsAssignableFrom(type))
            {
                PopulateBlockDefinitions(entities.Cast<BlockInsert>());
                if (typeof(ProductInsert).IsAssignableFrom(type))
                    PopulatePhotometricWebBlockDefinitions(entities.Cast<ProductInsert>());
            }
            else if (typeof(Arrangement).IsAssignableFrom(type))
                PopulateArrangementBlockDefinitions(entities.Cast<Arrangement>());

            return entities;
        }

        /// <summary>
        /// Returns every row of the drawing, whatever its type, each decoded by its stored name.
        /// Rows whose name has no decoder are left out. Stored references are then resolved in
        /// three batched passes.
        /// </summary>
        public IEnumerable<BaseDrawingEntity> GetByDrawingId(Guid drawingId)
        {
            var entities = new List<BaseDrawingEntity>();

            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT EntityType, Data FROM DrawingEntities 
                WHERE DrawingId = @drawingId 
            ";
            cmd.Parameters.AddWithValue("@drawingId", drawingId.ToString());

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var entityType = reader["EntityType"].ToString();
                var data = (byte[])reader["Data"];

                var entity = DeserializeEntity(entityType, data);
                if (entity != null)
                    entities.Add(entity);
            }
            // OfType includes instances of derived types, so any row type that derives from
            // BlockInsert is also handled by the first pass.
            PopulateBlockDefinitions(entities.OfType<BlockInsert>());
            PopulatePhotometricWebBlockDefinitions(entities.OfType<ProductInsert>());
            PopulateArrangementBlockDefinitions(entities.OfType<Arrangement>());
            return entities;
        }

        #endregion

        #region Get by type

        /// <summary>
        /// Untyped variant: returns every row matching the given runtime type's full name as
        /// instances of those concrete types (deserialized per row's stored EntityType, not the
        /// passed-in <paramref name="name"/>). The <paramref name="name"/> value selects which
        /// rows match; the returned items are not coerced to that type.
        /// </summary>
        public IEnumerable<BaseDrawingEntity> GetByEntityType(Type name)
        {
            // A type that is not a key in _deserializers, including one without a FullName,
            // returns an empty collection without running a query.
            var type = name.FullName ?? "";
            if (!_deserializers.ContainsKey(type))
                return [];

            var entities = new List<BaseDrawingEntity>();

            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT EntityType, Data FROM DrawingEntities 
                WHERE EntityType = @type
            ";
            cmd.Parameters.AddWithValue("@type", type);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var entityType = reader["EntityType"].ToString();
                var data = (byte[])reader["Data"];

                var entity = DeserializeEntity(entityType, data);
                if (entity != null)
                    entities.Add(entity);
            }

            // Resolution is chosen from the requested type. The query matched that type's name
            // exactly, so every decoded row is of that type and the casts succeed.
            if (typeof(BlockInsert).IsAssignableFrom(name))
            {
                PopulateBlockDefinitions(entities.Cast<BlockInsert>());
                if (typeof(ProductInsert).IsAssignableFrom(name))
                    PopulatePhotometricWebBlockDefinitions(entities.Cast<ProductInsert>());
            }
            else if (typeof(Arrangement).IsAssignableFrom(name))
                PopulateArrangementBlockDefinitions(entities.Cast<Arrangement>());

            return entities;
        }

        /// <summary>
        /// Typed: equivalent to <see cref="GetByEntityType(Type)"/> with the runtime
        /// type. Every result is guaranteed to be an instance of <typeparamref name="T"/>.
        /// </summary>
        public IEnumerable<T> GetByEntityType<T>() where T : BaseDrawingEntity
        {
            // Same contract as the untyped overload, but each row is decoded directly as T. An
            // unsupported T returns an empty collection.
            var type = typeof(T);

            if (!_supportedTypes.Contains(type))
            {
                return [];
            }

            var entities = new List<T>();

            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT Data FROM DrawingEntities 
                WHERE EntityType = @type
            ";
            cmd.Parameters.AddWithValue("@type", type.FullName);

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var entity = ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);
                    if (entity is not null) entities.Add(entity);
                }
            }

            if (typeof(BlockInsert).IsAssignableFrom(type))
            {
                PopulateBlockDefinitions(entities.Cast<BlockInsert>());
                if (typeof(ProductInsert).IsAssignableFrom(type))
                    PopulatePhotometricWebBlockDefinitions(entities.Cast<ProductInsert>());
            }
            else if (typeof(Arrangement).IsAssignableFrom(type))
                PopulateArrangementBlockDefinitions(entities.Cast<Arrangement>());

            return entities;
        }

        #endregion

        #region Utility

        /// <summary>
        /// Uses the same exact-type test as every typed method, so a subclass of a listed type
        /// answers false unless it is listed itself.
        /// </summary>
        public bool IsTypeSupported<T>() where T : BaseDrawingEntity
            => _supportedTypes.Contains(typeof(T));

        /// <summary>
        /// Answers whether any row is stored as exactly T. LIMIT 1 lets SQLite stop at the first
        /// match, and ExecuteScalar returns null when no row comes back, which gives false.
        /// </summary>
        public bool Exists<T>() where T : BaseDrawingEntity
        {
            var type = typeof(T);

            if (!_supportedTypes.Contains(type))
            {
                return false;
            }

            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT 1 FROM DrawingEntities 
                WHERE EntityType = @type 
                LIMIT 1
            ";
            cmd.Parameters.AddWithValue("@type", type.FullName);
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// Runs without an explicit transaction, so the single statement commits on its own. It
        /// returns true only when a row with that id existed. The cache entry is dropped whatever
        /// type the row held.
        /// </summary>
        public bool Delete(Guid id)
        {
            _blockDefCache.Remove(id);

            var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM DrawingEntities WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Returns the number of rows actually removed, which can be less than ids.Length. For
        /// example, [a, a, b] with a and b stored returns 2, because IN matches each row once and
        /// an id repeated in a later batch finds nothing left to delete.
        /// </summary>
        public int Delete(Guid[] ids)
        {
            if (ids == null || ids.Length == 0)
                return 0;

            foreach (var id in ids)
                _blockDefCache.Remove(id);

            // All batches share one transaction. A failure in any batch undoes the earlier ones
            // and reaches the caller.
            using var transaction = _connection.BeginTransaction();
            try
            {
                var count = 0;
                // Chunk into batches of <= SqliteBatchSize to stay within SQLite's bind parameter limit (default 999 / max 32766).
                for (var offset = 0; offset < ids.Length; offset += SqliteBatchSize)
                {
                    var batchCount = Math.Min(SqliteBatchSize, ids.Length - offset);
                    var paramNames = new List<string>(batchCount);

                    var cmd = _connection.CreateCommand();
                    cmd.Transaction = transaction;
                    for (var j = 0; j < batchCount; j++)
                    {
                        var paramName = $"@id{j}";
                        paramNames.Add(paramName);
                        cmd.Parameters.AddWithValue(paramName, ids[offset + j].ToString());
                    }
                    cmd.CommandText =
                        "DELETE FROM DrawingEntities WHERE Id IN (" + string.Join(",", paramNames) + ")";
                    count += cmd.ExecuteNonQuery();
                }
                transaction.Commit();
                return count;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Because Save and Commit reuse the same parameter objects for every row, both branches
        /// must assign all six values. Otherwise a row without a box would inherit the previous
        /// row's bounds. DBNull.Value is how ADO.NET binds SQL NULL. Writing the six values as a
        /// group keeps the columns all set or all NULL.
        /// </summary>
        private static void SetBoundsParams(
            BaseDrawingEntity entity,
            SqliteParameter minX, SqliteParameter minY, SqliteParameter minZ,
            SqliteParameter maxX, SqliteParameter maxY, SqliteParameter maxZ)
        {
            var bb = entity.BoundingBox();
            if (bb is not null && bb.IsValid)
            {
                minX.Value = bb.Min.X; minY.Value = bb.Min.Y; minZ.Value = bb.Min.Z;
                maxX.Value = bb.Max.X; maxY.Value = bb.Max.Y; maxZ.Value = bb.Max.Z;
            }
            else
            {
                minX.Value = DBNull.Value; minY.Value = DBNull.Value; minZ.Value = DBNull.Value;
                maxX.Value = DBNull.Value; maxY.Value = DBNull.Value; maxZ.Value = DBNull.Value;
            }
        }

        /// <summary>
        /// Once a repository that owns its connection is disposed, further calls fail, because that
        /// connection is closed.
        /// </summary>
        public void Dispose()
        {
            Dispose(dispose: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Second and later calls return at once. Only a connection this repository owns is closed,
        /// disposed and has its pool cleared, and a connection supplied by the caller is left as it
        /// was. The block definition cache and the codec maps are not cleared.
        /// </summary>
        protected virtual void Dispose(bool dispose)
        {
            if (isDisposed)
                return;

            if (_connection is not null && _ownsConnection)
            {
                _connection.Close();
                _connection.Dispose();
                SqliteConnection.ClearPool(_connection);
            }

            isDisposed = true;
        }

        #endregion
    }
}
