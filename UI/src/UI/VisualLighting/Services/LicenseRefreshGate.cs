using System;
using System.Threading;

namespace UI.VisualLighting.Services;

/// <summary>
/// Lets one licence refresh run at a time. Automatic reprobes are also held back for a cooldown
/// after a refresh last reached the bridge.
/// </summary>
internal sealed class LicenseRefreshGate
{
    private readonly object _lock = new();
    private bool _inFlight;
    private DateTime _lastBridgeReachedUtc = DateTime.MinValue;
    private int _generation;

    public LicenseRefreshGate(TimeSpan automaticRefreshInterval)
    {
        AutomaticRefreshInterval = automaticRefreshInterval;
    }

    public TimeSpan AutomaticRefreshInterval { get; set; }

    public bool IsRefreshInFlight
    {
        get
        {
            lock (_lock)
                return _inFlight;
        }
    }

    /// <summary>
    /// False while a refresh is in flight, and for an automatic reprobe also during the cooldown.
    /// On true the caller owns the refresh until it disposes the lease.
    /// </summary>
    public bool TryEnter(bool isAutomaticReprobe, out Lease lease)
    {
        lock (_lock)
        {
            if (_inFlight ||
                (isAutomaticReprobe && DateTime.UtcNow - _lastBridgeReachedUtc < AutomaticRefreshInterval))
            {
                lease = null!;
                return false;
            }

            _inFlight = true;
            lease = new Lease(this, _generation);
            return true;
        }
    }

    /// <summary>Gives up the refresh in flight (window closing, cancelled sign-in check).</summary>
    public void Abandon()
    {
        lock (_lock)
        {
            _inFlight = false;
            _generation++;
        }
    }

    private void MarkReached(int generation)
    {
        lock (_lock)
        {
            if (generation == _generation)
                _lastBridgeReachedUtc = DateTime.UtcNow;
        }
    }

    private void Release(int generation)
    {
        lock (_lock)
        {
            // A lease abandoned in the meantime no longer owns the gate.
            if (generation == _generation)
                _inFlight = false;
        }
    }

    internal sealed class Lease : IDisposable
    {
        private readonly LicenseRefreshGate _gate;
        private readonly int _generation;
        private int _disposed;

        internal Lease(LicenseRefreshGate gate, int generation)
        {
            _gate = gate;
            _generation = generation;
        }

        /// <summary>The refresh reached the bridge: the cooldown starts now.</summary>
        public void MarkBridgeReached() => _gate.MarkReached(_generation);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _gate.Release(_generation);
        }
    }
}
