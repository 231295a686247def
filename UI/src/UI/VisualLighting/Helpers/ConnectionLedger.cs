using System;
using System.Diagnostics;

namespace UI.VisualLighting.Helpers;

/// <summary>Records how long a named operation ran (debug output when its scope is disposed).</summary>
public sealed class ConnectionLedger
{
    public IDisposable Scope(string operation) => new LedgerScope(operation);

    private sealed class LedgerScope(string operation) : IDisposable
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public void Dispose() => Debug.WriteLine($"[ConnectionLedger] {operation} took {_clock.ElapsedMilliseconds} ms");
    }
}
