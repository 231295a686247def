/*
 * Opens one SQLite connection for the given path and builds one protobuf type model that three
 * model classes fill with entity metadata. The three repositories share that connection and model.
 * Disposing closes the connection once and clears its pool.
 */
using Infrastructure.Persistance.Repository;
using Infrastructure.Persistance.Serialization;
using Microsoft.Data.Sqlite;
using ProtoBuf.Meta;

namespace Infrastructure.Persistance;

public class EntityDatabase : IDisposable
{
    #region Disposing
#nullable disable
    private readonly SqliteConnection _connection;
#nullable enable
    private bool isDisposed;
    #endregion

    public DrawingEntityRepository DrawingEntities
    {
        get;
    }

    public EntityRepository Entities
    {
        get;
    }

    public UndoRepository UndoHistory
    {
        get;
    }

    public EntityDatabase(string dbPath)
    {
        _connection = new SqliteConnection($"Data Source={dbPath}");
        // The connection is open before any repository is built and stays open until Dispose.
        _connection.Open();

        // All three definitions go into this one model before the repositories receive it.
        RuntimeTypeModel model = RuntimeTypeModel.Create();
        EntityModel.DefineEntityMetaInfo(model);
        DrawingEntityModel.DefineEntityMetaInfo(model);
        UndoModel.DefineEntityMetaInfo(model);

        DrawingEntities = new DrawingEntityRepository(_connection, model);
        Entities = new EntityRepository(_connection, model);
        UndoHistory = new UndoRepository(_connection, model);
    }

    #region Disposing
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

#nullable disable
    protected virtual void Dispose(bool dispose)
    {
        // Later Dispose calls return here, so the connection is closed only once.
        if (isDisposed)
        {
            return;
        }

        if (_connection is not null)
        {
            _connection.Close();
            _connection.Dispose();
            // Clearing the pool drops pooled connections for this connection string, so none of
            // them keep the database file open.
            SqliteConnection.ClearPool(_connection);
        }

        isDisposed = true;
    }
#nullable enable
    #endregion
}
