using System;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>A transaction for temporary changes: it is rolled back, at the latest when disposed.</summary>
public sealed class TemporaryTransactionScope : IDisposable
{
    private readonly Transaction _transaction;

    public TemporaryTransactionScope(Document doc, string name)
    {
        _transaction = new Transaction(doc, name);
        _transaction.Start();
    }

    public void RollBack()
    {
        if (_transaction.HasStarted() && !_transaction.HasEnded())
            _transaction.RollBack();
    }

    public void Dispose()
    {
        RollBack();
        _transaction.Dispose();
    }
}
