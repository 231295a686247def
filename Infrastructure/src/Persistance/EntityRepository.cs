/*
 * Stores entities of a fixed set of domain types in one SQLite table keyed by id, where each row
 * holds the entity's full type name and its protobuf-encoded bytes. The constructor fills the
 * allowed-type set and two lookup tables of serializers and deserializers, all bound to the shared
 * RuntimeTypeModel, and then creates the table and its index. Save encodes entities and upserts
 * them inside a transaction. The non-generic reads choose a deserializer by the type name stored
 * in the row, while the generic reads decode straight as T. Bulk reads and deletes by id split the
 * id array into chunks of SqliteBatchSize parameters each, and Dispose closes the connection only
 * when _ownsConnection is set.
 */
using Microsoft.Data.Sqlite;
using ProtoBuf.Meta;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Scene;
using DomainData.Project;
using DomainData.Common;
using DomainData.Entity.Products;
using DomainData.Entity.FileFormats;

namespace Infrastructure.Persistance
{
    /// <summary>
    /// Types are matched exactly everywhere here. A subclass of a listed type that is not listed
    /// itself is neither saved nor read back, which is why RfaFile is registered separately from
    /// BaseFile.
    /// </summary>
    public class EntityRepository : IDisposable
    {
        // SQLite 参数化查询上限约 999，为批量 SQL 预留余量
        private const int SqliteBatchSize = 900;
        
        /// <summary>
        /// True only through the path-based constructor, or when a caller passes true to the
        /// three-argument constructor. Dispose reads it to decide whether to close the connection.
        /// </summary>
        private readonly bool _ownsConnection;
        /// <summary>
        /// Every command in the class is created on this single connection. A connection passed in
        /// must already be open, because the constructor runs schema commands on it straight away.
        /// </summary>
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Passed to every ProtobufHelper call, so all encoding and decoding here goes through this
        /// one model.
        /// </summary>
        private readonly RuntimeTypeModel _model;
        
        /// <summary>
        /// 支持的实体类型集合
        /// </summary>
        internal readonly HashSet<Type> _supportedTypes;

        /// <summary>
        /// 实体反序列化器
        /// </summary>
        internal readonly Dictionary<string, Func<byte[], BaseEntity>> _deserializers;
        
        /// <summary>
        /// 实体序列化器
        /// </summary>
        internal readonly Dictionary<Type, Func<BaseEntity, byte[]>> _serializers;
        
        // 构造函数
        public EntityRepository(string dbPath, bool useInMemory = false) 
            : this(CreateConnection(dbPath, useInMemory), CreateModel(), ownsConnection: true) { }
        
        /// <summary>
        /// The caller keeps ownership of the connection, and Dispose leaves it open.
        /// </summary>
        public EntityRepository(SqliteConnection connection, RuntimeTypeModel model) 
            : this(connection, model, ownsConnection: false) { }
        
        /// <summary>
        /// A type needs entries in all three collections built here: _supportedTypes for Save and
        /// the generic reads, _serializers for Save, and _deserializers for the non-generic reads.
        /// The lambdas read _model when they run, and it is assigned before any of them can be
        /// called.
        /// </summary>
        public EntityRepository(SqliteConnection connection, RuntimeTypeModel model, bool ownsConnection)
        {
            _connection = connection;
            _model = model;
            _ownsConnection = ownsConnection;
            
            // 初始化支持的类型
            _supportedTypes = new HashSet<Type>
            {
                // RevitProperties - 第一层
                typeof(Material),
                typeof(OverrideMaterial),
                typeof(Level),
                typeof(Category),
                typeof(Metadata),
                
                // Scene - 第二层
                typeof(SceneDefinition),
                typeof(SceneSettings),
                
                // Project - 第三层
                typeof(ProjectSettings),

                // Products
                typeof(BaseProductDefinition),

                // Files
                typeof(BaseFile),
                typeof(RfaFile)
            };
            
            // 初始化反序列化器
            _deserializers = new Dictionary<string, Func<byte[], BaseEntity>>
            {
                [typeof(Material).FullName] = (bytes) => 
                    ProtobufHelper<Material>.ByteToObject(bytes, _model),
                [typeof(OverrideMaterial).FullName] = (bytes) => 
                    ProtobufHelper<OverrideMaterial>.ByteToObject(bytes, _model),
                [typeof(Level).FullName] = (bytes) => 
                    ProtobufHelper<Level>.ByteToObject(bytes, _model),
                [typeof(Category).FullName] = (bytes) => 
                    ProtobufHelper<Category>.ByteToObject(bytes, _model),
                [typeof(Metadata).FullName] = (bytes) => 
                    ProtobufHelper<Metadata>.ByteToObject(bytes, _model),
                [typeof(SceneDefinition).FullName] = (bytes) => 
                    ProtobufHelper<SceneDefinition>.ByteToObject(bytes, _model),
                [typeof(SceneSettings).FullName] = (bytes) => 
                    ProtobufHelper<SceneSettings>.ByteToObject(bytes, _model),
                [typeof(ProjectSettings).FullName] = (bytes) => 
                    ProtobufHelper<ProjectSettings>.ByteToObject(bytes, _model),
                [typeof(BaseProductDefinition).FullName] = (bytes) =>
                    ProtobufHelper<BaseProductDefinition>.ByteToObject(bytes, _model),
                [typeof(BaseFile).FullName] = (bytes) =>
                    ProtobufHelper<BaseFile>.ByteToObject(bytes, _model),
                [typeof(RfaFile).FullName] = (bytes) =>
                    ProtobufHelper<RfaFile>.ByteToObject(bytes, _model)
            };
            
            // 初始化序列化器
            _serializers = new Dictionary<Type, Func<BaseEntity, byte[]>>
            {
                [typeof(Material)] = (e) => 
                    ProtobufHelper<Material>.ToByteArray((Material)e, _model),
                [typeof(OverrideMaterial)] = (e) => 
                    ProtobufHelper<OverrideMaterial>.ToByteArray((OverrideMaterial)e, _model),
                [typeof(Level)] = (e) => 
                    ProtobufHelper<Level>.ToByteArray((Level)e, _model),
                [typeof(Category)] = (e) => 
                    ProtobufHelper<Category>.ToByteArray((Category)e, _model),
                [typeof(Metadata)] = (e) => 
                    ProtobufHelper<Metadata>.ToByteArray((Metadata)e, _model),
                [typeof(SceneDefinition)] = (e) => 
                    ProtobufHelper<SceneDefinition>.ToByteArray((SceneDefinition)e, _model),
                [typeof(SceneSettings)] = (e) => 
                    ProtobufHelper<SceneSettings>.ToByteArray((SceneSettings)e, _model),
                [typeof(ProjectSettings)] = (e) => 
                    ProtobufHelper<ProjectSettings>.ToByteArray((ProjectSettings)e, _model),
                [typeof(BaseProductDefinition)] = (e) => 
                    ProtobufHelper<BaseProductDefinition>.ToByteArray((BaseProductDefinition)e, _model),
                [typeof(BaseFile)] = (e) =>
                    ProtobufHelper<BaseFile>.ToByteArray((BaseFile)e, _model),
                [typeof(RfaFile)] = (e) => 
                    ProtobufHelper<RfaFile>.ToByteArray((RfaFile)e, _model)
            };
            
            // Runs last, once the fields are set, so the schema exists before any public method
            // can be used.
            InitializeDatabase();
        }
        
        /// <summary>
        /// When useInMemory is true, dbPath is ignored. An in-memory SQLite database lives only as
        /// long as this one connection, so its data is gone after Dispose.
        /// </summary>
        private static SqliteConnection CreateConnection(string dbPath, bool useInMemory)
        {
            var connectionString = useInMemory 
                ? "Data Source=:memory:" 
                : $"Data Source={dbPath}";
            
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
        
        private static RuntimeTypeModel CreateModel()
        {
            // Each call builds a new model, so every path-based repository gets its own model
            // carrying the EntityModel and DrawingEntityModel definitions.
            var model = RuntimeTypeModel.Create("CreateModel");
            EntityModel.DefineEntityMetaInfo(model);
            DrawingEntityModel.DefineEntityMetaInfo(model);
            return model;
        }

        /// <summary>
        /// 获取支持的实体类型
        /// </summary>
        internal HashSet<Type> GetSupportedTypes()
        {
            // Returns the live set, not a copy. Code in the assembly that changes it also changes
            // what Save and the generic reads accept.
            return _supportedTypes;
        }

        /// <summary>
        /// 序列化实体
        /// </summary>
        private byte[] SerializeEntity(BaseEntity entity)
        {
            // The lookup uses the exact runtime type. An unregistered type yields an empty array
            // rather than an exception.
            if (!_serializers.TryGetValue(entity.GetType(), out var serializer))
            {
                return Array.Empty<byte>();
            }

            return serializer(entity);
        }
        
        /// <summary>
        /// 反序列化实体
        /// </summary>
        private BaseEntity DeserializeEntity(string entityTypeName, byte[] bytes)
        {
            // A null or empty name and a name with no registered deserializer both yield null.
            // Every caller in this class therefore checks for null or passes the null on.
            if (string.IsNullOrEmpty(entityTypeName))
                return null;
                
            if (!_deserializers.TryGetValue(entityTypeName, out var deserializer))
            {
                return null;
            }

            return deserializer(bytes);
        }
        
        private void InitializeDatabase()
        {
            // 启用 WAL 模式提升并发性能
            var cmd = _connection.CreateCommand();
            // WAL lets readers carry on while a write is in progress. For a file database, the
            // mode is stored in the file and stays in force when the file is reopened.
            cmd.CommandText = "PRAGMA journal_mode=WAL;";
            cmd.ExecuteNonQuery();
            
            // 创建统一表
            cmd = _connection.CreateCommand();
            // One table serves all types. Id is the Guid's string form, EntityType is the type's
            // FullName and Data is the protobuf blob. The EntityType index serves the by-type
            // queries and Exists, and IF NOT EXISTS keeps the existing data when a file is
            // reopened.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Entities (
                    Id TEXT PRIMARY KEY,
                    EntityType TEXT NOT NULL,
                    Data BLOB NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_type 
                    ON Entities(EntityType);
            ";
            cmd.ExecuteNonQuery();
        }
        
        public int Save(BaseEntity entity)
        {
            // Wraps the entity in a one-element array and returns 1 or 0. A null or unsupported
            // entity gives 0.
            return Save([entity]);
        }

        /// <summary>
        /// 保存多个实体（批量插入，使用事务）
        /// </summary>
        public int Save(BaseEntity[] entities)
        {
            // Returns 0 for a null or empty array without opening a transaction.
            if (entities == null || entities.Length == 0)
                return 0;
            
            var savedCount = 0;
            // The whole call runs in one transaction, so a failing row also undoes the rows
            // inserted before it in the same call.
            using var transaction = _connection.BeginTransaction();

            try
            {
                // 预创建命令，重用参数对象
                var cmd = _connection.CreateCommand();
                cmd.Transaction = transaction;
                // Because Id is the primary key, saving an existing Id replaces that row,
                // including its EntityType. An Id therefore holds only one entity across all
                // types.
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO Entities 
                    (Id, EntityType, Data)
                    VALUES (@id,  @type, @data)
                ";
                
                // The command and its three parameters are built once, and only their values
                // change for each entity.
                var idParam = cmd.CreateParameter();
                idParam.ParameterName = "@id";
                cmd.Parameters.Add(idParam);
                
                var typeParam = cmd.CreateParameter();
                typeParam.ParameterName = "@type";
                cmd.Parameters.Add(typeParam);
                
                var dataParam = cmd.CreateParameter();
                dataParam.ParameterName = "@data";
                cmd.Parameters.Add(dataParam);
                
                // 批量插入（命令复用）
                foreach (var entity in entities)
                {
                    // Null and unsupported entities are skipped without counting, so the result
                    // can be smaller than the array. For example, [Material, null, an unlisted
                    // type] returns 1.
                    if (entity == null)
                        continue;
                    
                    var entityType = entity.GetType();
                    if (!_supportedTypes.Contains(entityType))
                        continue;
                
                    var data = SerializeEntity(entity);
                    // Guid.ToString() gives the same default format that every query in this class
                    // binds, so the text comparisons on Id match.
                    idParam.Value = entity.Id.ToString();
                    // FullName is the key that _deserializers uses when rows are read back.
                    typeParam.Value = entityType.FullName;
                    dataParam.Value = data;
                    
                    cmd.ExecuteNonQuery();
                    savedCount++;
                }
                
                transaction.Commit();
                return savedCount;
            }
            catch
            {
                // Undoes every row from this call and rethrows the original exception to the
                // caller.
                transaction.Rollback();
                throw;
            }
        }
        
        /// <summary>
        /// 根据ID获取指定类型的实体
        /// </summary>
        public T GetById<T>(Guid id) where T : BaseEntity
        {
            // Both Id and exact type name must match. Asking for BaseFile does not find a row
            // stored as RfaFile, and an Id stored under another type returns null.
            var entityType = typeof(T);
            if (!_supportedTypes.Contains(entityType))
                return null;
            
            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT Data FROM Entities 
                WHERE Id = @id AND EntityType = @type
            ";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.Parameters.AddWithValue("@type", entityType.FullName);
            
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var data = (byte[])reader["Data"];
                // Decodes directly as T through ProtobufHelper, without using the _deserializers
                // table.
                return ProtobufHelper<T>.ByteToObject(data, _model);
            }
            
            return null;
        }
        
        /// <summary>
        /// 根据ID从Entities表获取任意类型的实体
        /// </summary>
        public BaseEntity GetById(Guid id)
        {
            // There is no type filter here. The stored type name picks the deserializer, so an
            // unregistered stored name returns null, the same result as a missing id.
            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT EntityType, Data FROM Entities 
                WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var entityTypeName = reader["EntityType"].ToString();
                var data = (byte[])reader["Data"];
                
                return DeserializeEntity(entityTypeName, data);
            }
    
            return null;
        }
        
        /// <summary>
        /// 根据多个ID从Entities表获取任意类型的实体（优化批量查询）
        /// </summary>
        public IEnumerable<BaseEntity> GetById(Guid[] ids)
        {
            // Returns an empty collection, not null, for null or empty input.
            if (ids == null || ids.Length == 0)
                return [];
            
            var entities = new List<BaseEntity>();
            
            // 分批处理，避免参数过多
            for (int i = 0; i < ids.Length; i += SqliteBatchSize)
            {
                // Size of the current chunk. For 2000 ids the chunks are 900, 900 and 200, and the
                // last one is min(2700, 2000) - 1800.
                var batchCount = Math.Min(i + SqliteBatchSize, ids.Length) - i;
                var paramNames = new List<string>(batchCount);
                
                var cmd = _connection.CreateCommand();
                
                // 创建批次内的参数
                for (int j = 0; j < batchCount; j++)
                {
                    // Parameter names restart at @id0 in each chunk, because each chunk has its
                    // own command.
                    var paramName = $"@id{j}";
                    paramNames.Add(paramName);
                    cmd.Parameters.AddWithValue(paramName, ids[i + j].ToString());
                }
                
                // Only parameter names are put into the SQL text, and the ids are bound as values.
                // Rows arrive in SQLite's order, not input order. An id with no row is simply
                // absent, and an id repeated within one chunk matches its row once.
                cmd.CommandText = $@"
                    SELECT EntityType, Data FROM Entities 
                    WHERE Id IN ({string.Join(",", paramNames)})";
                
                // Declared inside the loop body, so each chunk's reader is disposed before the
                // next command runs.
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var entityTypeName = reader["EntityType"].ToString();
                    var data = (byte[])reader["Data"];
                    
                    var entity = DeserializeEntity(entityTypeName, data);
                    
                    // Drops rows whose stored type has no deserializer, so the result can hold
                    // fewer entities than rows found.
                    if (entity != null)
                        entities.Add(entity);
                }
            }
            
            return entities;
        }
        
        /// <summary>
        /// 根据类型名称获取所有该类型的实体
        /// </summary>
        public IEnumerable<BaseEntity> GetByEntityType(Type name)
        {
            // A Type whose FullName is null becomes an empty name. No deserializer has that name,
            // so the result is empty.
            var entityTypeName = name.FullName ?? "";
            if (!_deserializers.ContainsKey(entityTypeName))
            {
                return [];
            }
            
            var entities = new List<BaseEntity>();
            
            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT EntityType, Data FROM Entities 
                WHERE EntityType = @type
            ";
            cmd.Parameters.AddWithValue("@type", entityTypeName);
            
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var entityTypeStr = reader["EntityType"].ToString();
                var data = (byte[])reader["Data"];
                
                // The name comes from the row, but the WHERE clause already fixes it to
                // entityTypeName, so every row uses the same deserializer.
                var entity = DeserializeEntity(entityTypeStr, data);
                if (entity != null)
                    entities.Add(entity);
            }
            return entities;
        }

        /// <summary>
        /// 根据类型获取所有该类型的实体
        /// </summary>
        public IEnumerable<T> GetByEntityType<T>() where T : BaseEntity
        {
            var entityType = typeof(T);
            // The type must match exactly, so rows of subclasses stored under their own names are
            // not returned.
            if (!_supportedTypes.Contains(entityType))
            {
                return [];
            }
            
            var entities = new List<T>();
            
            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT Data FROM Entities 
                WHERE EntityType = @type
            ";
            cmd.Parameters.AddWithValue("@type", entityType.FullName);
            
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var data = (byte[])reader["Data"];
                var entity = ProtobufHelper<T>.ByteToObject(data, _model);
                if (entity != null)
                    entities.Add(entity);
            }
            return entities;
        }

        /// <summary>
        /// 检查指定类型是否受支持
        /// </summary>
        public bool IsTypeSupported<T>() where T : BaseEntity
        {
            // Reports membership in _supportedTypes only. It does not say whether any rows of the
            // type exist.
            return _supportedTypes.Contains(typeof(T));
        }
        
        /// <summary>
        /// 检查指定类型的数据是否存在
        /// </summary>
        public bool Exists<T>() where T : BaseEntity
        {
            // Returns false for an unsupported type without touching the database.
            var entityType = typeof(T);
            if (!_supportedTypes.Contains(entityType))
                return false;
            
            var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                SELECT 1 FROM Entities 
                WHERE EntityType = @type 
                LIMIT 1
            ";
            cmd.Parameters.AddWithValue("@type", entityType.FullName);
            
            // ExecuteScalar returns null when the query yields no row, so this is true as soon as
            // one row of exactly this type exists.
            return cmd.ExecuteScalar() != null;
        }
       
        /// <summary>
        /// Deletes by Id whatever the stored type. Returns true only when a row was actually
        /// removed.
        /// </summary>
        public bool Delete(Guid id)
        {
            var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM Entities WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// 批量删除实体
        /// </summary>
        public int Delete(Guid[] ids)
        {
            // Returns 0 for null or empty input without starting a transaction.
            if (ids == null || ids.Length == 0)
                return 0;
            
            // All chunks share one transaction, so an error in a later chunk also restores the
            // rows removed by earlier chunks.
            using var transaction = _connection.BeginTransaction();
            
            try
            {
                var totalDeleted = 0;
                for (int i = 0; i < ids.Length; i += SqliteBatchSize)
                {
                    var batchCount = Math.Min(i + SqliteBatchSize, ids.Length) - i;
                    var paramNames = new List<string>(batchCount);
                    
                    var cmd = _connection.CreateCommand();
                    cmd.Transaction = transaction;
                    
                    for (int j = 0; j < batchCount; j++)
                    {
                        var paramName = $"@id{j}";
                        paramNames.Add(paramName);
                        cmd.Parameters.AddWithValue(paramName, ids[i + j].ToString());
                    }
                    
                    cmd.CommandText = $"DELETE FROM Entities WHERE Id IN ({string.Join(",", paramNames)})";
                    var batchDeleted = cmd.ExecuteNonQuery();
                    // Sums the rows SQLite actually removed. Ids with no row, and ids repeated
                    // within a chunk, add nothing.
                    totalDeleted += batchDeleted;
                }
                
                transaction.Commit();
                return totalDeleted;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        
        #region IDisposable

        /// <summary>
        /// Set at the end of the first Dispose call, so any later call returns at once.
        /// </summary>
        private bool isDisposed = false;


        public void Dispose()
        {
            Dispose(dispose: true);
            // Tells the runtime not to run a finalizer for this instance, since the cleanup has
            // already been done.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the connection is released here, and only if the repository owns it.
        /// </summary>
        protected virtual void Dispose(bool dispose)
        {
            if (isDisposed)
                return;

            // A connection supplied by the caller with ownsConnection false is left open for the
            // caller.
            if (_connection != null && _ownsConnection)
            {
                // 先关闭连接，确保数据刷入 WAL 文件
                _connection.Close();
                // 释放托管资源
                _connection.Dispose();
                // 清理连接池中的句柄
                SqliteConnection.ClearPool(_connection);
            }

            isDisposed = true;
        }
        #endregion
    }
}
