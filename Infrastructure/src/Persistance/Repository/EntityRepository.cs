/*
 * Stores domain entities in one SQLite table, keyed by Guid text. Each row holds the entity's full
 * type name and a protobuf blob made through a shared RuntimeTypeModel. Writes pick a serializer
 * by the exact runtime type. Reads either decode with ProtobufHelper for a compile-time type or
 * dispatch on the stored type name through the deserializer map. Product definitions read from the
 * database are kept in a dictionary and callers only receive Copy results, while the save, commit
 * and delete paths evict ids from that dictionary before touching rows. Id lists for batch reads
 * and deletes are split into chunks of 900 parameters, and the constructor creates the table
 * before any other call can run.
 */
using DomainData.Entity;
using DomainData.Entity.FileFormats;
using DomainData.Entity.Products;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainData.Scene;
using Microsoft.Data.Sqlite;
using Infrastructure.Persistance.Serialization;
using ProtoBuf.Meta;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Infrastructure.Persistance.Repository
{
    /// <summary>
    /// SQLite backed repository for BaseEntity objects. Uses Model for serialization/deserialization. Caches ProductDefinitions in-memory with deep copy isolation.
    /// </summary>
    public class EntityRepository : IDisposable
    {
        /// <summary>
        /// Chunk size for IN (...) lists so each statement stays under SQLite's limit on bound
        /// parameters; for example 2000 ids run as batches of 900, 900 and 200.
        /// </summary>
        private const int SqliteBatchSize = 900;

        /// <summary>
        /// When true, Dispose closes, disposes and clears the pool of the connection; a borrowed
        /// connection is left for the caller to manage.
        /// </summary>
        private readonly bool _ownsConnection;
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Shared by every serializer lambda and by the generic reads, so it must have all eleven
        /// supported types registered.
        /// </summary>
        private readonly RuntimeTypeModel _model;

        /// <summary>
        /// Exact-type whitelist checked with GetType or typeof(T), so a subclass that is not listed
        /// here is skipped by Save and rejected by Commit and the generic reads.
        /// </summary>
        internal readonly HashSet<Type> _supportedTypes;
        /// <summary>
        /// Keyed by the same FullName string that writes store in the EntityType column, which is
        /// how a row is routed back to its concrete type on untyped reads.
        /// </summary>
        internal readonly Dictionary<string, Func<byte[], BaseEntity>> _deserializers;
        /// <summary>
        /// Keyed by the exact runtime type; its keys match _supportedTypes, so any type that passes
        /// the whitelist has a serializer.
        /// </summary>
        internal readonly Dictionary<Type, Func<BaseEntity, byte[]>> _serializers;

        /// <summary>
        /// Holds the instance decoded from the database and is never handed out directly, so
        /// changes a caller makes to a returned copy cannot leak into later reads.
        /// </summary>
        private readonly Dictionary<Guid, BaseProductDefinition> _productDefCache = new Dictionary<Guid, BaseProductDefinition>();

        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Create a repository which will own and dispose the provided database path.
        /// When <paramref name="useInMemory"/> is true the underlying connection will use an in-memory sqlite database.
        /// </summary>
        public EntityRepository(string dbPath, bool useInMemory = false)
            : this(CreateConnection(dbPath, useInMemory), CreateModel(), ownsConnection: true)
        {

        }

        /// <summary>
        /// The caller keeps ownership of the connection; it must already be open because the
        /// chained constructor runs the schema command at once.
        /// </summary>
        public EntityRepository(SqliteConnection connection, RuntimeTypeModel model)
            : this(connection, model, ownsConnection: false)
        {
        }

        public EntityRepository(SqliteConnection connection, RuntimeTypeModel model, bool ownsConnection)
        {
            _connection = connection;
            _model = model;
            _ownsConnection = ownsConnection;

            // These three tables must be kept in step: a type added to one but not the others is
            // either skipped, written as an empty blob, or unreadable.
            _supportedTypes = new HashSet<Type>
            {
                typeof(Material), typeof(OverrideMaterial), typeof(Level),
                typeof(Category), typeof(Metadata), typeof(SceneDefinition),
                typeof(SceneSettings), typeof(ProjectSettings), typeof(BaseProductDefinition),
                typeof(BaseFile), typeof(RfaFile)
            };

            // Each lambda captures this and reads _model at call time, which is why _model is
            // assigned before these maps are built.
            _deserializers = new Dictionary<string, Func<byte[], BaseEntity>>
            {
                [typeof(Material).FullName!] = bytes => ProtobufHelper<Material>.ByteToObject(bytes, _model),
                [typeof(OverrideMaterial).FullName!] = bytes => ProtobufHelper<OverrideMaterial>.ByteToObject(bytes, _model),
                [typeof(Level).FullName!] = bytes => ProtobufHelper<Level>.ByteToObject(bytes, _model),
                [typeof(Category).FullName!] = bytes => ProtobufHelper<Category>.ByteToObject(bytes, _model),
                [typeof(Metadata).FullName!] = bytes => ProtobufHelper<Metadata>.ByteToObject(bytes, _model),
                [typeof(SceneDefinition).FullName!] = bytes => ProtobufHelper<SceneDefinition>.ByteToObject(bytes, _model),
                [typeof(SceneSettings).FullName!] = bytes => ProtobufHelper<SceneSettings>.ByteToObject(bytes, _model),
                [typeof(ProjectSettings).FullName!] = bytes => ProtobufHelper<ProjectSettings>.ByteToObject(bytes, _model),
                [typeof(BaseProductDefinition).FullName!] = bytes => ProtobufHelper<BaseProductDefinition>.ByteToObject(bytes, _model),
                [typeof(DomainData.Entity.FileFormats.BaseFile).FullName!] = bytes => ProtobufHelper<DomainData.Entity.FileFormats.BaseFile>.ByteToObject(bytes, _model),
                [typeof(DomainData.Entity.FileFormats.RfaFile).FullName!] = bytes => ProtobufHelper<DomainData.Entity.FileFormats.RfaFile>.ByteToObject(bytes, _model),
            };

            _serializers = new Dictionary<Type, Func<BaseEntity, byte[]>>
            {
                [typeof(Material)] = e => ProtobufHelper<Material>.ToByteArray((Material)e, _model),
                [typeof(OverrideMaterial)] = e => ProtobufHelper<OverrideMaterial>.ToByteArray((OverrideMaterial)e, _model),
                [typeof(Level)] = e => ProtobufHelper<Level>.ToByteArray((Level)e, _model),
                [typeof(Category)] = e => ProtobufHelper<Category>.ToByteArray((Category)e, _model),
                [typeof(Metadata)] = e => ProtobufHelper<Metadata>.ToByteArray((Metadata)e, _model),
                [typeof(SceneDefinition)] = e => ProtobufHelper<SceneDefinition>.ToByteArray((SceneDefinition)e, _model),
                [typeof(SceneSettings)] = e => ProtobufHelper<SceneSettings>.ToByteArray((SceneSettings)e, _model),
                [typeof(ProjectSettings)] = e => ProtobufHelper<ProjectSettings>.ToByteArray((ProjectSettings)e, _model),
                [typeof(BaseProductDefinition)] = e => ProtobufHelper<BaseProductDefinition>.ToByteArray((BaseProductDefinition)e, _model),
                [typeof(BaseFile)] = e => ProtobufHelper<BaseFile>.ToByteArray((BaseFile)e, _model),
                [typeof(RfaFile)] = e => ProtobufHelper<RfaFile>.ToByteArray((RfaFile)e, _model),
            };

            // Runs last so every public method can assume the Entities table and its index exist.
            InitializeDatabase();
        }

        private static SqliteConnection CreateConnection(string dbPath, bool useInMemory)
        {
            // With useInMemory, dbPath is ignored and the database exists only as long as this one
            // connection, since each :memory: connection gets its own database.
            var cs = useInMemory ? "Data Source=:memory:" : ($"Data Source={dbPath}");
            var conn = new SqliteConnection(cs);
            // Opened here because the constructor executes the schema command straight away.
            conn.Open();
            return conn;
        }

        private static RuntimeTypeModel CreateModel()
        {
            // A separate named model rather than the default one, so the type registrations below
            // stay local to this repository.
            var model = RuntimeTypeModel.Create(nameof(CreateModel));
            EntityModel.DefineEntityMetaInfo(model);
            DrawingEntityModel.DefineEntityMetaInfo(model);
            return model;
        }

        /// <summary>
        /// Returns the live field, so a caller that adds or removes entries changes what Save,
        /// Commit and the typed reads accept.
        /// </summary>
        internal HashSet<Type> GetSupportedTypes()
        {
            return _supportedTypes;
        }
        #region Serialization Logic

        /// <summary>
        /// An unknown type yields an empty blob; both writers check _supportedTypes first, whose
        /// entries match the serializer keys, so that fallback is not reached from them.
        /// </summary>
        private byte[] SerializeEntity(BaseEntity entity)
        {
            return _serializers.TryGetValue(entity.GetType(), out var ser)
                ? ser(entity)
                : Array.Empty<byte>();
        }

        /// <summary>
        /// An empty or unknown type name gives null, which the list readers skip and the single-id
        /// reader returns as is.
        /// </summary>
        private BaseEntity? DeserializeEntity(string entityTypeName, byte[] bytes)
        {
            if (string.IsNullOrEmpty(entityTypeName)) return null;
            return _deserializers.TryGetValue(entityTypeName, out var des)
                ? des(bytes)
                : null;
        }

        /// <summary>
        /// Uses as, so a Copy result that is not a product definition becomes null.
        /// </summary>
        private BaseProductDefinition? CopyProductDefinition(BaseProductDefinition pd)
        {
            return pd.Copy() as BaseProductDefinition;
        }
        #endregion

        #region Table Creation
        private void InitializeDatabase()
        {
            var command = _connection.CreateCommand();
            // Id is the primary key, which lets INSERT OR REPLACE overwrite an existing row; the
            // EntityType index serves the type-filtered queries.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Entities (
                    Id TEXT PRIMARY KEY,
                    EntityType TEXT NOT NULL,
                    Data BLOB NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_entities_type
                    ON Entities(EntityType);
            ";
            command.ExecuteNonQuery();
        }
        #endregion

        #region CRUD Operations
        public int Save(BaseEntity entity)
        {
            return Save(new[] { entity });
        }

        /// <summary>
        /// Null entries and unsupported types are skipped silently and not counted, so the return
        /// value is the number of rows actually written.
        /// </summary>
        public int Save(BaseEntity[] entities)
        {
            if (entities == null || entities.Length == 0) return 0;

            var count = 0;
            // One transaction for the whole array, so either every row is written or none is.
            using var transaction = _connection.BeginTransaction();

            try
            {
                // One command with three parameters is reused for each entity, with only the
                // values changing per row.
                var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = @"
                    INSERT OR REPLACE INTO Entities 
                    (Id, EntityType, Data)
                    VALUES (@id,  @type, @data)
                ";

                var idParam = command.CreateParameter();
                idParam.ParameterName = "@id"; command.Parameters.Add(idParam);

                var typeParam = command.CreateParameter();
                typeParam.ParameterName = "@type"; command.Parameters.Add(typeParam);

                var dataParam = command.CreateParameter();
                dataParam.ParameterName = "@data"; command.Parameters.Add(dataParam);

                foreach (var entity in entities)
                {
                    if (entity == null) continue;
                    // Eviction happens before the type check, so a product definition is dropped
                    // from the cache even when its subclass is then skipped.
                    if (entity is BaseProductDefinition cachedDef) _productDefCache.Remove(cachedDef.Id);

                    var entityType = entity.GetType();
                    if (!_supportedTypes.Contains(entityType)) continue;

                    var bytes = SerializeEntity(entity);
                    // Ids are stored in Guid.ToString() form; every lookup and delete binds the
                    // same form, so the text comparisons match.
                    idParam.Value = entity.Id.ToString();
                    typeParam.Value = entityType.FullName!;
                    dataParam.Value = bytes;

                    command.ExecuteNonQuery();
                    count++;
                }

                transaction.Commit();
                return count;
            }
            catch
            {
                // Rolls back the whole array and rethrows; cache entries already evicted just
                // force a reload on the next read.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Saves then deletes in one transaction, so an id present in both lists ends up deleted.
        /// With an external transaction the caller decides whether to commit or roll back.
        /// </summary>
        public (int saved, int deleted) Commit(BaseEntity[]? toSave, Guid[]? toDelete, SqliteTransaction? externalTransaction = null)
        {
            var hasSave = toSave != null && toSave.Length > 0;
            var hasDelete = toDelete != null && toDelete.Length > 0;
            if (!hasSave && !hasDelete) return (0, 0);

            // Keep the product-definition cache aligned with the batch.
            if (hasSave)
                foreach (var e in toSave!)
                    if (e is BaseProductDefinition pd) _productDefCache.Remove(pd.Id);
            // Cache eviction runs before any database work and is not undone if the batch later
            // fails; that only costs a reload.
            if (hasDelete)
                foreach (var id in toDelete!)
                    _productDefCache.Remove(id);

            int savedCount = 0, deletedCount = 0;

            // Only a transaction created here is committed, rolled back or disposed by this
            // method.
            bool ownTx = externalTransaction == null;
            var ownedTx = ownTx ? _connection.BeginTransaction() : null;
            var tx = externalTransaction ?? ownedTx!;
            try
            {
                if (hasSave)
                {
                    // Bound to tx so the inserts join either the owned or the external
                    // transaction.
                    var saveCommand = _connection.CreateCommand();
                    saveCommand.Transaction = tx;
                    saveCommand.CommandText =
                        @"
                        INSERT OR REPLACE INTO Entities 
                        (Id, EntityType, Data)
                        VALUES (@id,  @type, @data)
                    ";

                    var idParam = saveCommand.CreateParameter();
                    idParam.ParameterName = "@id"; saveCommand.Parameters.Add(idParam);
                    var typeParam = saveCommand.CreateParameter();
                    typeParam.ParameterName = "@type"; saveCommand.Parameters.Add(typeParam);
                    var dataParam = saveCommand.CreateParameter();
                    dataParam.ParameterName = "@data"; saveCommand.Parameters.Add(dataParam);

                    foreach (var entity in toSave!)
                    {
                        if (entity == null) continue;
                        var entityType = entity.GetType();
                        if (!_supportedTypes.Contains(entityType))
                        {
                            // Unlike Save this throws; an owned transaction is rolled back, while
                            // with an external one the rows inserted so far stay pending in the
                            // caller's transaction.
                            throw new NotSupportedException($"Type of " + entityType.FullName + " is not supported for saving in EntityRepository.");
                        }

                        var bytes = SerializeEntity(entity);
                        idParam.Value = entity.Id.ToString();
                        typeParam.Value = entityType.FullName!;
                        dataParam.Value = bytes;

                        saveCommand.ExecuteNonQuery();
                        savedCount++;
                    }
                }

                if (hasDelete)
                {
                    for (int i = 0; i < toDelete!.Length; i += SqliteBatchSize)
                    {
                        // Size of this chunk; with 1000 ids, i = 0 gives 900 and i = 900 gives
                        // 100.
                        var count = Math.Min(i + SqliteBatchSize, toDelete.Length) - i;
                        var paramNames = new List<string>(count);
                        var cmd = _connection.CreateCommand();
                        cmd.Transaction = tx;
                        for (int j = 0; j < count; j++)
                        {
                            // Names restart at @id0 because each chunk uses a fresh command.
                            var pName = $"@id{j}";
                            paramNames.Add(pName);
                            cmd.Parameters.AddWithValue(pName, toDelete[i + j].ToString());
                        }

                        cmd.CommandText = "DELETE FROM Entities WHERE Id IN (" + string.Join(",", paramNames) + ")";
                        // Rows affected are counted, so ids with no row add nothing and an id
                        // repeated within one chunk counts once.
                        deletedCount += cmd.ExecuteNonQuery();
                    }
                }

                if (ownTx) tx.Commit();
                return (savedCount, deletedCount);
            }
            catch
            {
                if (ownTx) tx.Rollback();
                throw;
            }
            finally
            {
                // ownedTx is null when an external transaction was used, so the caller's
                // transaction is never disposed here.
                ownedTx?.Dispose();
            }
        }

        /// <summary>
        /// T must be exactly a supported type, and the query also filters on T's full name, so an
        /// id stored under a different type returns default.
        /// </summary>
        public T? GetById<T>(Guid id) where T : BaseEntity
        {
            var typeName = typeof(T);
            if (!_supportedTypes.Contains(typeName)) return default;

            // The cache is consulted only when T is exactly BaseProductDefinition, which is also
            // the only type whose rows populate it here.
            if (typeName == typeof(BaseProductDefinition) && _productDefCache.TryGetValue(id, out var cachedPd))
            {
                return (T)(object)CopyProductDefinition(cachedPd)!;
            }

            var command = _connection.CreateCommand();
            command.CommandText = @"
                SELECT Data FROM Entities 
                WHERE Id = @id AND EntityType = @type
            ";
            command.Parameters.AddWithValue("@id", id.ToString());
            command.Parameters.AddWithValue("@type", typeName.FullName);

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                // Decodes with T's own helper rather than the name-keyed map, since the type
                // filter has already fixed the row's type.
                var entityT = (T)ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);
                if (entityT is BaseProductDefinition pd)
                {
                    // The decoded instance goes into the cache and the caller gets a copy of it.
                    _productDefCache[id] = pd;
                    return (T)(object)CopyProductDefinition(pd)!;
                }
                return entityT;
            }

            return default;
        }

        /// <summary>
        /// Any id is checked against the cache first; a hit can only be a product definition.
        /// Otherwise the stored type name picks the deserializer.
        /// </summary>
        public BaseEntity? GetById(Guid id)
        {
            if (_productDefCache.TryGetValue(id, out var cachedPd))
            {
                return CopyProductDefinition(cachedPd);
            }

            var command = _connection.CreateCommand();
            command.CommandText = @"
                SELECT EntityType, Data FROM Entities 
                WHERE Id = @id";
            command.Parameters.AddWithValue("@id", id.ToString());

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                var type = reader["EntityType"].ToString();
                var bytes = (byte[])reader["Data"];
                // An unknown stored type name makes this null, which is returned as null.
                var entity = DeserializeEntity(type!, bytes);
                if (entity is BaseProductDefinition pd)
                {
                    _productDefCache[id] = pd;
                    return CopyProductDefinition(pd);
                }
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Cached hits are added first in input order, then database rows in whatever order SQLite
        /// returns. Missing ids and unknown types are dropped, and an id repeated in one chunk's IN
        /// list comes back once.
        /// </summary>
        public IEnumerable<BaseEntity> GetById(Guid[] ids)
        {
            if (ids == null || ids.Length == 0) return Enumerable.Empty<BaseEntity>();

            var results = new List<BaseEntity>();
            var queryIds = new List<Guid>(ids.Length);

            foreach (var id in ids)
            {
                if (_productDefCache.TryGetValue(id, out var cachedPd))
                {
                    results.Add(CopyProductDefinition(cachedPd)!);
                }
                else
                {
                    queryIds.Add(id);
                }
            }

            // Every id was served from the cache, so no query is needed.
            if (queryIds.Count == 0) return results;

            for (int i = 0; i < queryIds.Count; i += SqliteBatchSize)
            {
                var count = Math.Min(i + SqliteBatchSize, queryIds.Count) - i;
                var paramNames = new List<string>(count);
                var command = _connection.CreateCommand();

                for (int j = 0; j < count; j++)
                {
                    var paramName = $"@id{j}";
                    paramNames.Add(paramName);
                    command.Parameters.AddWithValue(paramName, queryIds[i + j].ToString());
                }

                command.CommandText = @"
                    SELECT EntityType, Data FROM Entities 
                    WHERE Id IN (" + string.Join(",", paramNames) + ")";

                // The reader is disposed at the end of each chunk before the next command runs.
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var type = reader["EntityType"].ToString();
                    var bytes = (byte[])reader["Data"];
                    var entity = DeserializeEntity(type!, bytes);
                    if (entity != null)
                    {
                        if (entity is BaseProductDefinition pd)
                        {
                            // The cache is keyed by the decoded entity's Id, not by the requested
                            // id.
                            _productDefCache[pd.Id] = pd;
                            results.Add(CopyProductDefinition(pd)!);
                        }
                        else
                        {
                            results.Add(entity);
                        }
                    }
                }
            }
            return results;
        }

        public IEnumerable<BaseEntity> GetByEntityType(Type name)
        {

            // A type with no FullName maps to an empty string, which is never a deserializer key,
            // so the result is empty.
            var typeName = name.FullName ?? "";
            if (!_deserializers.ContainsKey(typeName))
                return Array.Empty<BaseEntity>();

            var results = new List<BaseEntity>();
            var command = _connection.CreateCommand();
            command.CommandText = @"
                SELECT EntityType, Data FROM Entities 
                WHERE EntityType = @type
            ";
            command.Parameters.AddWithValue("@type", typeName);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var type = reader["EntityType"].ToString();
                var bytes = (byte[])reader["Data"];
                var entity = DeserializeEntity(type!, bytes);
                if (entity != null)
                {
                    if (entity is BaseProductDefinition pd)
                    {
                        _productDefCache[pd.Id] = pd;
                        results.Add(CopyProductDefinition(pd)!);
                    }
                    else
                    {
                        results.Add(entity);
                    }
                }
            }
            return results;
        }

        public IEnumerable<T> GetByEntityType<T>() where T : BaseEntity
        {
            var typeName = typeof(T);
            if (!_supportedTypes.Contains(typeName)) return Enumerable.Empty<T>();

            var results = new List<T>();
            var command = _connection.CreateCommand();
            command.CommandText = @"
                SELECT Data FROM Entities 
                WHERE EntityType = @type
            ";
            command.Parameters.AddWithValue("@type", typeName.FullName);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Every row matched T's full name, so decoding as T is consistent with what was
                // written.
                var entity = ProtobufHelper<T>.ByteToObject((byte[])reader["Data"], _model);
                if (entity != null)
                {
                    if (entity is BaseProductDefinition pd)
                    {
                        _productDefCache[pd.Id] = pd;
                        results.Add((T)(object)CopyProductDefinition(pd)!);
                    }
                    else
                    {
                        results.Add(entity);
                    }
                }
            }
            return results;
        }

        public bool IsTypeSupported<T>() where T : BaseEntity => _supportedTypes.Contains(typeof(T));

        /// <summary>
        /// Checks whether at least one row is stored under exactly T's full name.
        /// </summary>
        public bool Exists<T>() where T : BaseEntity
        {
            var typeName = typeof(T);
            if (!_supportedTypes.Contains(typeName)) return false;

            var command = _connection.CreateCommand();
            command.CommandText = @"
                SELECT 1 FROM Entities 
                WHERE EntityType = @type 
                LIMIT 1
            ";
            command.Parameters.AddWithValue("@type", typeName.FullName);

            // ExecuteScalar returns null when the query yields no row.
            return command.ExecuteScalar() != null;
        }

        /// <summary>
        /// Evicts the cache entry even when no row exists, and returns true only if a row was
        /// removed; it runs without an explicit transaction.
        /// </summary>
        public bool Delete(Guid id)
        {
            _productDefCache.Remove(id);

            var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM Entities WHERE Id = @id";
            command.Parameters.AddWithValue("@id", id.ToString());
            return command.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Uses the same 900-id chunking as Commit inside one transaction, so a failure in a later
        /// chunk also undoes the earlier ones.
        /// </summary>
        public int Delete(Guid[]? ids)
        {
            if (ids == null || ids.Length == 0) return 0;
            foreach (var id in ids) _productDefCache.Remove(id);

            using var transaction = _connection.BeginTransaction();
            try
            {

                int count = 0;
                for (int i = 0; i < ids.Length; i += SqliteBatchSize)
                {
                    var batchCount = Math.Min(i + SqliteBatchSize, ids.Length) - i;
                    var paramNames = new List<string>(batchCount);
                    var command = _connection.CreateCommand();
                    command.Transaction = transaction;

                    for (int j = 0; j < batchCount; j++)
                    {
                        var paramName = $"@id{j}";
                        paramNames.Add(paramName);
                        command.Parameters.AddWithValue(paramName, ids[i + j].ToString());
                    }

                    command.CommandText = "DELETE FROM Entities WHERE Id IN (" + string.Join(",", paramNames) + ")";
                    count += command.ExecuteNonQuery();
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

        #region Dispose Pattern

        public void Dispose()
        {
            Dispose(dispose: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A borrowed connection is left open for its owner; ClearPool empties the pool for this
        /// connection's string so pooled handles to the database are released.
        /// </summary>
        protected virtual void Dispose(bool dispose)
        {
            if (isDisposed) return;

            if (_connection != null && _ownsConnection)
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
