/*
 * Stores drawing entities in one SQLite table. Each row holds the entity's id and drawing id as
 * text, the full CLR type name, and a protobuf-net blob built with a shared RuntimeTypeModel. The
 * constructor fills three type registries and creates the schema. Save writes rows in a
 * transaction. Reads deserialize either through the generic helper for a known T or through the
 * stored type name. Afterwards they fill in BlockDefinition references on BlockInsert and
 * Arrangement results with extra queries against the same table. Id-list queries run in chunks of
 * 900 parameters.
 */
using Microsoft.Data.Sqlite;
using ProtoBuf.Meta;
using DomainData.Arrangement;
using DomainData.DrawingEntity;

namespace Infrastructure.Persistance;

/// <summary>
/// The three registries must list the same types: one for the support check, one for reading by
/// type name, one for writing by runtime type. A type added to only some of them is either refused
/// by Save and the typed reads, or rejected by GetByEntityType, or stored with an empty blob, or
/// read back as null.
/// </summary>
public class DrawingEntityRepository : IDisposable
{
    private const int SqliteBatchSize = 900;
    /// <summary>
    /// True only for the path-based constructor. Dispose closes the connection only when this is
    /// set.
    /// </summary>
    private readonly bool _ownsConnection;
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Read by every serializer and deserializer closure when it runs. It must carry metadata for
    /// every registered type.
    /// </summary>
    private readonly RuntimeTypeModel _model;
    /// <summary>
    /// Membership is by exact Type. A subclass of a listed type is not supported unless it is
    /// listed itself.
    /// </summary>
    internal readonly HashSet<Type> _supportedTypes;
    /// <summary>
    /// Keyed by Type.FullName, the same string Save writes to the EntityType column. A row whose
    /// stored name no longer matches a key cannot be read through the non-generic reads.
    /// </summary>
    internal readonly Dictionary<string, Func<byte[], BaseDrawingEntity>> _deserializers;
    /// <summary>
    /// Keyed by the exact runtime type, because SerializeEntity looks it up with GetType().
    /// </summary>
    internal readonly Dictionary<Type, Func<BaseDrawingEntity, byte[]>> _serializers;

    /// <summary>
    /// Opens its own connection and builds a fresh model, so the repository owns the connection and
    /// closes it on Dispose. With useInMemory the path is ignored, and the data lives only as long
    /// as this connection.
    /// </summary>
    public DrawingEntityRepository(string dbPath, bool useInMemory = false)
        : this(CreateConnection(dbPath, useInMemory), CreateModel(), ownsConnection: true)
    {
    }

    /// <summary>
    /// The caller keeps ownership of the connection. It must already be open, because the
    /// constructor runs schema commands on it right away.
    /// </summary>
    public DrawingEntityRepository(SqliteConnection connection, RuntimeTypeModel model)
        : this(connection, model, ownsConnection: false)
    {
    }

    public DrawingEntityRepository(SqliteConnection connection, RuntimeTypeModel model, bool ownsConnection)
    {
        // Fields are assigned before the registries are built, so the closures can read _model.
        _connection = connection;
        _model = model;
        _ownsConnection = ownsConnection;

        this._supportedTypes =
        [
            typeof(Polyline3),
            typeof(BlockDefinition),
            typeof(BlockInsert),
            typeof(ProductInsert),
            typeof(Polygon),
            typeof(Mesh),
            typeof(RenderMesh),
            typeof(DomainData.DrawingEntity.Region),
            typeof(EngineRegion),
            typeof(UserRegion),
            typeof(CalcGrid),
            typeof(Arrangement),
            typeof(RevitPolyline3),
            typeof(RevitText),
            typeof(View)
        ];

        // Each lambda reads _model when it is called, not when it is created.
        this._deserializers = new Dictionary<string, Func<byte[], BaseDrawingEntity>>()
        {
            [typeof(Polyline3).FullName] = bytes => ProtobufHelper<Polyline3>.ByteToObject(bytes, _model),
            [typeof(BlockDefinition).FullName] = bytes => ProtobufHelper<BlockDefinition>.ByteToObject(bytes, _model),
            [typeof(BlockInsert).FullName] = bytes => ProtobufHelper<BlockInsert>.ByteToObject(bytes, _model),
            [typeof(ProductInsert).FullName] = bytes => ProtobufHelper<ProductInsert>.ByteToObject(bytes, _model),
            [typeof(Polygon).FullName] = bytes => ProtobufHelper<Polygon>.ByteToObject(bytes, _model),
            [typeof(Mesh).FullName] = bytes => ProtobufHelper<Mesh>.ByteToObject(bytes, _model),
            [typeof(RenderMesh).FullName] = bytes => ProtobufHelper<RenderMesh>.ByteToObject(bytes, _model),
            [typeof(DomainData.DrawingEntity.Region).FullName] = bytes => ProtobufHelper<DomainData.DrawingEntity.Region>.ByteToObject(bytes, _model),
            [typeof(EngineRegion).FullName] = bytes => ProtobufHelper<EngineRegion>.ByteToObject(bytes, _model),
            [typeof(UserRegion).FullName] = bytes => ProtobufHelper<UserRegion>.ByteToObject(bytes, _model),
            [typeof(CalcGrid).FullName] = bytes => ProtobufHelper<CalcGrid>.ByteToObject(bytes, _model),
            [typeof(Arrangement).FullName] = bytes => ProtobufHelper<Arrangement>.ByteToObject(bytes, _model),
            [typeof(RevitPolyline3).FullName] = bytes => ProtobufHelper<RevitPolyline3>.ByteToObject(bytes, _model),
            [typeof(RevitText).FullName] = bytes => ProtobufHelper<RevitText>.ByteToObject(bytes, _model),
            [typeof(View).FullName] = bytes => ProtobufHelper<View>.ByteToObject(bytes, _model)
        };

        this._serializers = new Dictionary<Type, Func<BaseDrawingEntity, byte[]>>()
        {
            [typeof(Polyline3)] = e => ProtobufHelper<Polyline3>.ToByteArray((Polyline3)e, _model),
            [typeof(BlockDefinition)] = e => ProtobufHelper<BlockDefinition>.ToByteArray((BlockDefinition)e, _model),
            [typeof(BlockInsert)] = e => ProtobufHelper<BlockInsert>.ToByteArray((BlockInsert)e, _model),
            [typeof(ProductInsert)] = e => ProtobufHelper<ProductInsert>.ToByteArray((ProductInsert)e, _model),
            [typeof(Polygon)] = e => ProtobufHelper<Polygon>.ToByteArray((Polygon)e, _model),
            [typeof(Mesh)] = e => ProtobufHelper<Mesh>.ToByteArray((Mesh)e, _model),
            [typeof(RenderMesh)] = e => ProtobufHelper<RenderMesh>.ToByteArray((RenderMesh)e, _model),
            [typeof(DomainData.DrawingEntity.Region)] = e => ProtobufHelper<DomainData.DrawingEntity.Region>.ToByteArray((DomainData.DrawingEntity.Region)e, _model),
            [typeof(EngineRegion)] = e => ProtobufHelper<EngineRegion>.ToByteArray((EngineRegion)e, _model),
            [typeof(UserRegion)] = e => ProtobufHelper<UserRegion>.ToByteArray((UserRegion)e, _model),
            [typeof(CalcGrid)] = e => ProtobufHelper<CalcGrid>.ToByteArray((CalcGrid)e, _model),
            [typeof(Arrangement)] = e => ProtobufHelper<Arrangement>.ToByteArray((Arrangement)e, _model),
            [typeof(RevitPolyline3)] = e => ProtobufHelper<RevitPolyline3>.ToByteArray((RevitPolyline3)e, _model),
            [typeof(RevitText)] = e => ProtobufHelper<RevitText>.ToByteArray((RevitText)e, _model),
            [typeof(View)] = e => ProtobufHelper<View>.ToByteArray((View)e, _model)
        };

        // Runs on every construction. IF NOT EXISTS leaves an existing schema and its data
        // untouched.
        InitializeDatabase();
    }

    /// <summary>
    /// dbPath is inserted verbatim into the connection string. The connection is opened here so the
    /// constructor's commands can run on it.
    /// </summary>
    private static SqliteConnection CreateConnection(string dbPath, bool useInMemory)
    {
        var connection = new SqliteConnection(useInMemory ? "Data Source=:memory:" : $"Data Source={dbPath}");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Each call creates a separate model, so path-constructed repositories do not share metadata.
    /// Both definition classes register their types on the same model.
    /// </summary>
    private static RuntimeTypeModel CreateModel()
    {
        var model = RuntimeTypeModel.Create("CreateModel");
        EntityModel.DefineEntityMetaInfo(model);
        DrawingEntityModel.DefineEntityMetaInfo(model);
        return model;
    }

    /// <summary>
    /// Returns the live set, not a copy, so changes made by a caller affect every later support
    /// check.
    /// </summary>
    internal HashSet<Type> GetSupportedTypes() => _supportedTypes;

    /// <summary>
    /// Falls back to an empty array for a type without a serializer. Save only calls this after the
    /// support check.
    /// </summary>
    private byte[] SerializeEntity(BaseDrawingEntity entity)
    {
        var type = entity.GetType();
        if (!_serializers.TryGetValue(type, out var serializer))
            return [];
        return serializer(entity);
    }

    /// <summary>
    /// Returns null for a missing or unregistered type name. GetById(Guid) then returns null, and
    /// the list reads drop the row.
    /// </summary>
    private BaseDrawingEntity? DeserializeEntity(string entityTypeName, byte[] bytes)
    {
        if (string.IsNullOrEmpty(entityTypeName))
            return null;

        if (!_deserializers.TryGetValue(entityTypeName, out var deserializer))
            return null;
        return deserializer(bytes);
    }

    /// <summary>
    /// WAL journal mode is stored in a database file and persists. An in-memory database keeps its
    /// own memory journal mode instead.
    /// </summary>
    private void InitializeDatabase()
    {
        var pragmaCmd = _connection.CreateCommand();
        pragmaCmd.CommandText = @"PRAGMA journal_mode=WAL;";
        pragmaCmd.ExecuteNonQuery();

        var createCmd = _connection.CreateCommand();
        // Id is the primary key, so there is one row per entity id. The two indexes serve the
        // drawing and type filters used by the reads and by Exists. Ids are stored as
        // Guid.ToString() text, and every read builds its parameters the same way, so the formats
        // must match.
        createCmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS DrawingEntities (
                    Id TEXT PRIMARY KEY,
                    DrawingId TEXT NOT NULL,
                    EntityType TEXT NOT NULL,
                    Data BLOB NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_drawing 
                    ON DrawingEntities(DrawingId);
                CREATE INDEX IF NOT EXISTS idx_type 
                    ON DrawingEntities(EntityType);
            ";
        createCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns 1 if the entity was written, and 0 for null or an unsupported type.
    /// </summary>
    public int Save(BaseDrawingEntity entity)
    {
        return Save(new[] { entity });
    }

    /// <summary>
    /// Returns how many rows were written, leaving out skipped nulls and unsupported types. For
    /// example, [polyline, null, unsupported] returns 1. INSERT OR REPLACE overwrites the whole row
    /// for an existing Id, including DrawingId and EntityType. Two entities with the same Id in one
    /// call count 2 but leave one row, holding the later entity.
    /// </summary>
    public int Save(BaseDrawingEntity[] entities)
    {
        if (entities == null || entities.Length == 0)
            return 0;

        var count = 0;

        // One transaction for the whole array: either every write is committed together or none
        // is.
        using (var transaction = _connection.BeginTransaction())
        {
            try
            {
                // A single command is built once and executed per entity; only the parameter
                // values change.
                var cmd = _connection.CreateCommand();
                cmd.Transaction = transaction;

                // Prepare the insert command
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO DrawingEntities 
                    (Id, DrawingId, EntityType, Data)
                    VALUES (@id, @drawingId, @type, @data)
                ";

                // Add parameters (reused for each item)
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

                foreach (var entity in entities)
                {
                    // Validate each entity
                    if (entity == null)
                        continue; // Skip null entities

                    // Exact runtime type, which is used both for the support check and for the
                    // stored type name.
                    var entityType = entity.GetType();

                    // Check if type is supported
                    if (!_supportedTypes.Contains(entityType))
                        continue; // Skip unsupported types

                    var serialized = SerializeEntity(entity);

                    // Set parameter values for this entity
                    idParam.Value = entity.Id.ToString();
                    // Both ids are written as text and must match the strings the read methods
                    // build with Guid.ToString().
                    drawingIdParam.Value = entity.DrawingId.ToString();
                    // This string is the key DeserializeEntity later uses to pick a deserializer.
                    typeParam.Value = entityType.FullName;
                    dataParam.Value = serialized;

                    // Execute the command for this entity
                    cmd.ExecuteNonQuery();
                    // Counted after each execute. INSERT OR REPLACE does not distinguish new rows
                    // from replaced ones.
                    count++;
                }

                transaction.Commit();
                return count;
            }
            catch
            {
                // Any failure rolls back the whole batch and the exception reaches the caller.
                transaction.Rollback();
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }
    }

    /// <summary>
    /// Filtering by type as well as id means an id that belongs to another kind of entity yields
    /// null. This method also serves as the per-id callback for a single Arrangement.
    /// </summary>
    private BlockDefinition? GetBlockDefinitionById(Guid id)
    {
        const string sql = """
                SELECT Data FROM DrawingEntities 
                WHERE Id = @id AND EntityType = @type
            """;

        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@id", id.ToString());
        cmd.Parameters.AddWithValue("@type", typeof(BlockDefinition).FullName);

        using var reader = cmd.ExecuteReader();

        if (reader.Read())
            return ProtobufHelper<BlockDefinition>.ByteToObject((byte[])reader["Data"], _model);

        return null;
    }

    private Dictionary<Guid, BlockDefinition> GetBlockDefinitionsByIds(IEnumerable<Guid> ids)
    {
        var blockDefs = new Dictionary<Guid, BlockDefinition>();
        // Empty Guids are dropped and duplicates collapsed before chunking. If nothing remains, no
        // query runs and an empty dictionary is returned.
        var idList = ids.Where(id => id != Guid.Empty).Distinct().ToList();

        if (idList.Count == 0)
            return blockDefs;

        // OPTIMIZATION: Process in batches to stay under SQLite's 999 parameter limit
        for (var batchStart = 0; batchStart < idList.Count; batchStart += SqliteBatchSize)
        {
            // For 1000 ids the second pass gets Math.Min(900, 100) = 100.
            var batchCount = Math.Min(SqliteBatchSize, idList.Count - batchStart);
            var placeholders = new List<string>(batchCount);

            // Each chunk has its own command, so parameter names restart at @id0.
            var cmd = _connection.CreateCommand();

            for (var i = 0; i < batchCount; i++)
            {
                var paramName = $"@id{i}";
                placeholders.Add(paramName);
                // Parameterized query – no SQL injection
                cmd.Parameters.AddWithValue(paramName, idList[batchStart + i].ToString());
            }

            // The SQL text holds only the generated parameter names; the id values travel only as
            // parameters.
            cmd.CommandText = $@"
                    SELECT Id, Data FROM DrawingEntities 
                    WHERE Id IN ({string.Join(",", placeholders)}) AND EntityType = @type
                ";
            cmd.Parameters.AddWithValue("@type", typeof(BlockDefinition).FullName);

            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                // Rows whose stored Id text does not parse as a Guid are skipped. Ids that are not
                // found, or whose blob deserializes to null, are simply absent from the result.
                if (Guid.TryParse(reader["Id"].ToString(), out var defId))
                {
                    var blockDef = ProtobufHelper<BlockDefinition>.ByteToObject((byte[])reader["Data"], _model);
                    if (blockDef != null)
                        blockDefs[defId] = blockDef;
                }
            }
        }

        return blockDefs;
    }

    /// <summary>
    /// Leaves BlockDefinition unchanged when the id is null, empty or not found. Costs one query.
    /// </summary>
    private void PopulateBlockDefinition(BlockInsert blockInsert)
    {
        if (blockInsert.BlockDefinitionId.HasValue && blockInsert.BlockDefinitionId.Value != Guid.Empty)
        {
            var blockDef = GetBlockDefinitionById(blockInsert.BlockDefinitionId.Value);
            if (blockDef != null)
                blockInsert.BlockDefinition = blockDef;
        }
    }

    /// <summary>
    /// Issues at most one query per 900 distinct ids, whatever the number of inserts.
    /// </summary>
    private void PopulateBlockDefinitions(IEnumerable<BlockInsert> blockInserts)
    {
        var inserts = blockInserts.Where(bi => bi.BlockDefinitionId.HasValue && bi.BlockDefinitionId.Value != Guid.Empty)
            .ToList();

        if (inserts.Count == 0)
            return;

        // OPTIMIZATION: Load all block definitions in one go instead of N+1 queries
        var ids = inserts.Select(bi => bi.BlockDefinitionId!.Value).Distinct();
        var blockDefs = GetBlockDefinitionsByIds(ids);

        // Inserts that share a definition id all receive the same BlockDefinition instance.
        foreach (var blockInsert in inserts)
        {
            if (blockDefs.TryGetValue(blockInsert.BlockDefinitionId!.Value, out var blockDef))
                blockInsert.BlockDefinition = blockDef;
        }
    }

    /// <summary>
    /// Every lookup the arrangement makes through the callback runs its own query.
    /// </summary>
    private void PopulateArrangementBlockDefinitions(Arrangement arrangement)
    {
        // Arrangement is immutable after CreateArray; populate via query instead of property setters
        arrangement.PopulateBlockDefinitions(GetBlockDefinitionById);
    }

    private void PopulateArrangementBlockDefinitions(IEnumerable<Arrangement> arrangements)
    {
        // OPTIMIZATION: Load all block definitions in one go instead of N+1 queries
        var allArrangements = arrangements.ToList();
        if (allArrangements.Count == 0)
            return;

        // Collect all BlockDefinitionIds from all arrangements
        var allBlockDefIds = new HashSet<Guid>();
        foreach (var arrangement in allArrangements)
        {
            // Check the original source (before it becomes immutable)
            if (arrangement.Source is BlockInsert sourceBlockInsert)
            {
                if (sourceBlockInsert.BlockDefinitionId.HasValue && sourceBlockInsert.BlockDefinitionId.Value != Guid.Empty)
                    allBlockDefIds.Add(sourceBlockInsert.BlockDefinitionId.Value);
            }

            // Also check instances
            foreach (var instance in arrangement.GetInstances())
            {
                if (instance is BlockInsert blockInsert)
                {
                    if (blockInsert.BlockDefinitionId.HasValue && blockInsert.BlockDefinitionId.Value != Guid.Empty)
                        allBlockDefIds.Add(blockInsert.BlockDefinitionId.Value);
                }
            }
        }

        // With no ids collected, PopulateBlockDefinitions is not called on any arrangement. This
        // differs from the single-arrangement path, which always calls it.
        if (allBlockDefIds.Count == 0)
            return;

        // Load all block definitions at once
        var blockDefs = GetBlockDefinitionsByIds(allBlockDefIds);

        // Populate using the batch-loaded block definitions
        foreach (var arrangement in allArrangements)
            arrangement.PopulateBlockDefinitions(id => blockDefs.GetValueOrDefault(id));
    }

    /// <summary>
    /// Returns default for an unsupported T, or when no row has this id with EntityType equal to
    /// T's FullName. A row stored under a subclass name is therefore not found through a base type.
    /// </summary>
    public T GetById<T>(Guid id) where T : BaseDrawingEntity
    {
        var type = typeof(T);
        if (!_supportedTypes.Contains(type))
            return default;

        const string sql = @"
                SELECT Data FROM DrawingEntities 
                WHERE Id = @id AND EntityType = @type
            ";

        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@id", id.ToString());
        cmd.Parameters.AddWithValue("@type", type.FullName);

        using var reader = cmd.ExecuteReader();

        if (reader.Read())
        {
            // The blob is read as T directly; the stored type name is only used in the WHERE
            // clause.
            var entity = ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);

            // Populate BlockDefinition for BlockInsert entities
            if (entity is BlockInsert blockInsert)
                PopulateBlockDefinition(blockInsert);
            // Populate block definitions for Arrangement blocks
            else if (entity is Arrangement arrangement)
                PopulateArrangementBlockDefinitions(arrangement);

            return entity;
        }

        return default;
    }

    /// <summary>
    /// Needs no type from the caller. The deserializer is picked from the stored EntityType, and an
    /// unregistered name gives null.
    /// </summary>
    public BaseDrawingEntity? GetById(Guid id)
    {
        const string sql = """
                           SELECT EntityType, Data FROM DrawingEntities 
                           WHERE Id = @id
                           """;

        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@id", id.ToString());

        using var reader = cmd.ExecuteReader();

        if (reader.Read())
        {
            var entityType = reader["EntityType"].ToString();
            var bytes = (byte[])reader["Data"];
            var entity = DeserializeEntity(entityType, bytes);

            // Populate BlockDefinition for BlockInsert entities
            if (entity is BlockInsert blockInsert)
                PopulateBlockDefinition(blockInsert);
            // Populate block definitions for Arrangement blocks
            else if (entity is Arrangement arrangement)
                PopulateArrangementBlockDefinitions(arrangement);

            return entity;
        }

        return null;
    }

    /// <summary>
    /// Returns only the ids that exist and have a registered type, in database row order, not input
    /// order. An id repeated in the same chunk matches its row once; repeated across chunks, it is
    /// returned once per chunk.
    /// </summary>
    public IEnumerable<BaseDrawingEntity> GetById(Guid[] ids)
    {
        if (ids == null || ids.Length == 0)
            return Enumerable.Empty<BaseDrawingEntity>();

        var results = new List<BaseDrawingEntity>();

        // OPTIMIZATION: Process in batches to stay under SQLite's 999 parameter limit
        for (var batchStart = 0; batchStart < ids.Length; batchStart += SqliteBatchSize)
        {
            var batchCount = Math.Min(SqliteBatchSize, ids.Length - batchStart);
            var placeholders = new List<string>(batchCount);

            var cmd = _connection.CreateCommand();

            for (var i = 0; i < batchCount; i++)
            {
                var paramName = $"@id{i}";
                placeholders.Add(paramName);
                // Parameterized query – no SQL injection
                cmd.Parameters.AddWithValue(paramName, ids[batchStart + i].ToString());
            }

            // No type filter, so any stored kind of entity can come back.
            cmd.CommandText = $@"
                    SELECT EntityType, Data FROM DrawingEntities 
                    WHERE Id IN ({string.Join(",", placeholders)})";

            // The reader is disposed at the end of each loop pass, before the next chunk's command
            // runs.
            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                var entityType = reader["EntityType"].ToString();
                var bytes = (byte[])reader["Data"];
                var entity = DeserializeEntity(entityType, bytes);

                if (entity != null)
                    results.Add(entity);
            }
        }

        // Populate BlockDefinition for BlockInsert entities (after connection operations complete)
        PopulateBlockDefinitions(results.OfType<BlockInsert>());

        // Populate block definitions for Arrangement blocks
        PopulateArrangementBlockDefinitions(results.OfType<Arrangement>());

        return results;
    }

    /// <summary>
    /// Matches only rows stored under T's exact FullName within the drawing.
    /// </summary>
    public IEnumerable<T> GetByDrawingId<T>(Guid drawingId) where T : BaseDrawingEntity
    {
        var type = typeof(T);

        // Check if the type is supported
        if (!_supportedTypes.Contains(type))
            return Enumerable.Empty<T>();

        var results = new List<T>();

        const string sql = @"
                SELECT Data FROM DrawingEntities 
                WHERE DrawingId = @drawingId AND EntityType = @type
            ";

        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@drawingId", drawingId.ToString());
        cmd.Parameters.AddWithValue("@type", type.FullName);

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            var entity = ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);

            if (entity != null)
                results.Add(entity);
        }

        // Populate BlockDefinition for BlockInsert entities
        if (typeof(BlockInsert).IsAssignableFrom(type)) PopulateBlockDefinitions(results.Cast<BlockInsert>());
        // Populate block definitions for Arrangement blocks
        else if (typeof(Arrangement).IsAssignableFrom(type)) PopulateArrangementBlockDefinitions(results.Cast<Arrangement>());

        return results;
    }

    /// <summary>
    /// Every kind of entity in the drawing. Rows with unregistered type names are left out.
    /// </summary>
    public IEnumerable<BaseDrawingEntity> GetByDrawingId(Guid drawingId)
    {
        var results = new List<BaseDrawingEntity>();

        const string sql = """
                           SELECT EntityType, Data FROM DrawingEntities 
                           WHERE DrawingId = @drawingId 
                           """;

        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@drawingId", drawingId.ToString());

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            var entityType = reader["EntityType"].ToString();
            var bytes = (byte[])reader["Data"];
            var entity = DeserializeEntity(entityType, bytes);

            if (entity != null)
                results.Add(entity);
        }

        // Populate BlockDefinition for BlockInsert entities
        PopulateBlockDefinitions(results.OfType<BlockInsert>());

        // Populate block definitions for Arrangement blocks
        PopulateArrangementBlockDefinitions(results.OfType<Arrangement>());

        return results;
    }

    /// <summary>
    /// Checks the type against the deserializer keys. A type whose FullName is null becomes an
    /// empty string that matches no key, so an empty array is returned without a query.
    /// </summary>
    public IEnumerable<BaseDrawingEntity> GetByEntityType(Type name)
    {
        var typeName = name.FullName ?? "";
        if (!_deserializers.ContainsKey(typeName))
            return Array.Empty<BaseDrawingEntity>();

        var results = new List<BaseDrawingEntity>();

        const string sql = """
                           SELECT EntityType, Data FROM DrawingEntities 
                           WHERE EntityType = @type
                           """;

        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@type", typeName);

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            var entityType = reader["EntityType"].ToString();
            var bytes = (byte[])reader["Data"];
            var entity = DeserializeEntity(entityType, bytes);

            if (entity != null)
                results.Add(entity);
        }

        // Populate BlockDefinition for BlockInsert entities
        if (typeof(BlockInsert).IsAssignableFrom(name))
            PopulateBlockDefinitions(results.Cast<BlockInsert>());
        // Populate block definitions for Arrangement blocks
        else if (typeof(Arrangement).IsAssignableFrom(name))
            PopulateArrangementBlockDefinitions(results.Cast<Arrangement>());

        return results;
    }

    /// <summary>
    /// Same read path as GetByDrawingId&lt;T&gt;, without the drawing filter.
    /// </summary>
    public IEnumerable<T> GetByEntityType<T>() where T : BaseDrawingEntity
    {
        var type = typeof(T);

        // Check if the type is supported
        if (!_supportedTypes.Contains(type))
            return Enumerable.Empty<T>();

        var results = new List<T>();

        const string sql = @"
                SELECT Data FROM DrawingEntities 
                WHERE EntityType = @type
            ";

        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@type", type.FullName);

        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            var entity = ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);

            if (entity != null)
                results.Add(entity);
        }

        // Populate BlockDefinition for BlockInsert entities
        if (typeof(BlockInsert).IsAssignableFrom(type))
            PopulateBlockDefinitions(results.Cast<BlockInsert>());
        // Populate block definitions for Arrangement blocks
        else if (typeof(Arrangement).IsAssignableFrom(type))
            PopulateArrangementBlockDefinitions(results.Cast<Arrangement>());

        return results;
    }

    /// <summary>
    /// Exact-type check, matching the one Save applies before writing.
    /// </summary>
    public bool IsTypeSupported<T>() where T : BaseDrawingEntity
    {
        return _supportedTypes.Contains(typeof(T));
    }

    /// <summary>
    /// True when any drawing has at least one row of exactly this type. LIMIT 1 stops the scan at
    /// the first match, and ExecuteScalar returns null when there is none.
    /// </summary>
    public bool Exists<T>() where T : BaseDrawingEntity
    {
        var type = typeof(T);

        // Check if the type is supported
        if (!_supportedTypes.Contains(type))
            return false;

        const string sql = """
                           SELECT 1 FROM DrawingEntities 
                           WHERE EntityType = @type 
                           LIMIT 1
                           """;

        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@type", type.FullName);

        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// True when a row was removed. There is no type check. Entities that refer to this id keep the
    /// reference, and later loads just leave their BlockDefinition unset.
    /// </summary>
    public bool Delete(Guid id)
    {
        var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM DrawingEntities WHERE Id = @id";
        // Parameterized query – no SQL injection
        cmd.Parameters.AddWithValue("@id", id.ToString());

        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns rows actually removed. Missing ids add 0, and an id repeated within a chunk is
    /// counted once.
    /// </summary>
    public int Delete(Guid[] ids)
    {
        if (ids == null || ids.Length == 0)
            return 0;

        // One transaction spans all chunks, so a failure in a later chunk also restores rows
        // deleted by earlier ones.
        using var transaction = _connection.BeginTransaction();
        try
        {
            int totalDeleted = 0;

            // OPTIMIZATION: Process in batches to stay under SQLite's 999 parameter limit
            for (var batchStart = 0; batchStart < ids.Length; batchStart += SqliteBatchSize)
            {
                var batchCount = Math.Min(SqliteBatchSize, ids.Length - batchStart);
                var placeholders = new List<string>(batchCount);

                // Each chunk's command must be enlisted in the transaction explicitly.
                var cmd = _connection.CreateCommand();
                cmd.Transaction = transaction;

                for (var i = 0; i < batchCount; i++)
                {
                    var paramName = $"@id{i}";
                    placeholders.Add(paramName);
                    // Parameterized query – no SQL injection
                    cmd.Parameters.AddWithValue(paramName, ids[batchStart + i].ToString());
                }

                cmd.CommandText = $"DELETE FROM DrawingEntities WHERE Id IN ({string.Join(",", placeholders)})";
                totalDeleted += cmd.ExecuteNonQuery();
            }

            transaction.Commit();
            return totalDeleted;
        }
        catch
        {
            // On failure nothing is deleted and the exception reaches the caller.
            transaction.Rollback();
            throw;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private bool isDisposed;

    /// <summary>
    /// Both Dispose paths perform the same cleanup. isDisposed makes repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool dispose)
    {
        if (isDisposed)
            return;

        // Only the connection creator closes/disposes the connection.
        // External connections (ownsConnection == false) remain open for the caller.
        if (_connection != null && _ownsConnection)
        {
            _connection.Close();
            _connection.Dispose();
            // Empties the connection pool for this connection string, so pooled handles to the
            // database file are released as well.
            SqliteConnection.ClearPool(_connection);
        }

        isDisposed = true;
    }
}
