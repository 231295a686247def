/*
 * Keeps the named memory-mapped files it creates in a concurrent dictionary keyed by an upper-case
 * GUID name. CreateManagedMMF returns that name, and callers pass it back to look up, list, check
 * or close the mapping. Dispose empties the dictionary under a lock and sets the disposed flag;
 * after that, every public method returns null, false or an empty list. Failures are logged and
 * reported as null or false instead of being thrown.
 */
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using Serilog;

namespace WarpBridge;

/// <summary>
/// Manages Memory Mapped Files with strict IDisposable pattern enforcement.
/// </summary>
internal class MMFManager : IMMFManager, IDisposable
{
    /// <summary>
    /// Owns each mapping it holds. CloseManagedMMF and Dispose both remove an entry before
    /// disposing it, so a mapping is disposed at most once by this class.
    /// </summary>
    private readonly ConcurrentDictionary<string, MemoryMappedFile> _managedMMFs;
    /// <summary>
    /// Only Dispose takes this lock, so two concurrent Dispose calls cannot both run the teardown.
    /// </summary>
    private readonly object _disposeLock = new();
    /// <summary>
    /// Set only inside Dispose, on success and on failure. Every other public method checks it
    /// first.
    /// </summary>
    private bool _isDisposed;

    public MMFManager()
    {
        _managedMMFs = new ConcurrentDictionary<string, MemoryMappedFile>();
        Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: initialized");
    }

    /// <summary>
    /// Creates a new MMF with a unique, GUID-based name
    /// </summary>
    /// <param name="capacity">Size in bytes</param>
    /// <param name="access">Access mode (default: ReadWrite)</param>
    /// <returns>Name of created MMF, or null on failure</returns>
    public string? CreateManagedMMF(
        long capacity,
        MemoryMappedFileAccess access = MemoryMappedFileAccess.ReadWrite)
    {
        if (_isDisposed)
        {
            Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: Cannot create MMF - MMFManager is disposed");
            return null;
        }

        if (capacity <= 0)
        {
            Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: CreateManagedMMF failed. Invalid capacity: {capacity}");
            return null;
        }

        // A GUID string is 32 hex digits with hyphens; ToUpper turns its letters a–f into A–F.
        // That exact string becomes both the system-wide mapping name and the dictionary key.
        string mmfName = Guid.NewGuid().ToString().ToUpper();

        try
        {
            // CreateNew throws if a mapping with this name already exists or the capacity is
            // rejected. The catch below turns that into a null result, and nothing is added to the
            // dictionary.
            var mmf = MemoryMappedFile.CreateNew(mmfName, capacity, access);

            // TryAdd fails only if the key is already present. The new mapping is then disposed at
            // once, so no handle stays open without an owner.
            if (_managedMMFs.TryAdd(mmfName, mmf))
            {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Created managed MMF: {mmfName} (size: {capacity} bytes)");
                return mmfName;
            }
            else
            {
                mmf.Dispose();
                Log.Error($"[{Environment.CurrentManagedThreadId}] MMFManager: Name collision. MMF with name '{mmfName}' already exists in managed collection");
                return null;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMFManager: Error attempting to create MMF '{mmfName}' with capacity {capacity}.");
            return null;
        }
    }

    /// <summary>
    /// Gets a managed MMF by name (name only, not full path)
    /// </summary>
    public MemoryMappedFile? GetManagedMMF(string name)
    {
        if (_isDisposed)
        {
            Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: Cannot open MMF - MMFManager is disposed");
            return null;
        }

        // Blank names are rejected before the lookup because ConcurrentDictionary throws
        // ArgumentNullException on a null key.
        if (string.IsNullOrWhiteSpace(name))
        {
            Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: Cannot open MMF with null or empty name");
            return null;
        }

        // Check if it's one of our managed MMFs by name
        if (_managedMMFs.ContainsKey(name))
        {
            Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Found managed MMF: {name}");
            // Returns the instance the manager still holds. CloseManagedMMF or Dispose will later
            // dispose that same object.
            return _managedMMFs[name];
        }

        Log.Error($"[{Environment.CurrentManagedThreadId}] MMFManager: MMF with name '{name}' does not exist in managed collection");
        return null;
    }

    /// <summary>
    /// Closes and disposes a managed MMF by name (name only, not full path)
    /// </summary>
    public bool CloseManagedMMF(string name)
    {
        if (_isDisposed)
        {
            Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: Cannot close MMF - MMFManager is disposed");
            return false;
        }

        // A blank name counts as nothing to close and returns true. An unknown non-blank name
        // returns false.
        if (string.IsNullOrWhiteSpace(name))
            return true;

        try
        {
            // Removing before disposing means that when two threads close the same name, only one
            // gets the mapping and disposes it; the other gets false.
            if (_managedMMFs.TryRemove(name, out var mmf))
            {
                mmf.Dispose();
                Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Closed managed MMF: {name}");
                return true;
            }
            else
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: MMF '{name}' not found in managed collection");
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMFManager: Error disposing MMF '{name}'");
            return false;
        }
    }

    /// <summary>
    /// Gets names of all currently managed MMFs
    /// </summary>
    public IReadOnlyCollection<string> GetManagedMMFNames()
    {
        if (_isDisposed)
            return Array.Empty<string>();

        // ToList copies the keys, so adds or removes made afterwards do not change the returned
        // collection.
        return _managedMMFs.Keys.ToList();
    }

    /// <summary>
    /// Checks if a specific name is managed by this instance
    /// </summary>
    public bool IsManagedMMF(string name)
    {
        if (_isDisposed || string.IsNullOrWhiteSpace(name))
            return false;

        return _managedMMFs.ContainsKey(name);
    }

    public void Dispose()
    {
        lock (_disposeLock)
        {
            // Repeated calls return here without doing anything.
            if (_isDisposed) return;

            try
            {
                // Dispose all managed MMFs
                var mmfNames = _managedMMFs.Keys.ToList();
                Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Disposing MMFManager with {mmfNames.Count} managed MMFs");

                // Walks a snapshot of the names. TryRemove skips any entry a concurrent
                // CloseManagedMMF has already taken.
                foreach (string fileName in mmfNames)
                {
                    if (_managedMMFs.TryRemove(fileName, out var mmf))
                    {
                        try
                        {
                            mmf.Dispose();
                            Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Disposed managed MMF: {fileName}");
                        }
                        catch (Exception ex)
                        {
                            // One failing mapping is logged, and the loop still disposes the rest.
                            Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMFManager: Error disposing MMF '{fileName}'");
                        }
                    }
                }

                // Clear the collection
                _managedMMFs.Clear();
                _isDisposed = true;
                Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Disposed successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMFManager: Error during MMFManager disposal");
                // The flag is set even after a failure, so a later Dispose call will not retry the
                // teardown.
                _isDisposed = true;
            }
        }
    }
}
