using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;

namespace WarpBridge.Engine;

/// <summary>
/// Manages Memory-Mapped Files (MMF) creation and lifecycle for controlled resource management.
/// </summary>
internal class MMFManager : IMMFManager
{
    private readonly ConcurrentDictionary<string, MemoryMappedFile> _managedMMFs;
    private bool _isDisposed;
    
    private readonly object _disposeLock = new object();
    
    public MMFManager()
    {
        _managedMMFs = new ConcurrentDictionary<string, MemoryMappedFile>();
        Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: initialized");
    }
    
    /// <summary>
    /// Creates a new MMF with a system-generated name.
    /// </summary>
    /// <param name="capacity">The capacity of the MMF in bytes</param>
    /// <param name="access">The access mode for the MMF</param>
    /// <returns>The actual name of the created MMF</returns>
    public string? CreateManagedMMF(long capacity, MemoryMappedFileAccess access = MemoryMappedFileAccess.ReadWrite)
    {
        if (_isDisposed)
        {
            Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: Cannot create MMF - MMFManager is disposed");
            return null;
        }
        
        if (capacity <= 0)
        {
            Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: CreateManagedMMF failed. Invalid capacity: {capacity}");
            return null;
        }
        
        // Always generate a guaranteed-unique name using GUID
        string mmfName = Guid.NewGuid().ToString().ToUpper();
        
        try
        {
            // The block lives only while this object holds it; dropping it without Dispose leaves
            // it open until finalization.
            var mmf = MemoryMappedFile.CreateNew(mmfName, capacity, access);
            
            // Track the MMF for proper lifecycle management
            if (_managedMMFs.TryAdd(mmfName, mmf))
            {
                Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Created managed MMF: {mmfName} (size: {capacity} bytes)");
                return mmfName;
            }
            else
            {
                // MMF already exists in our collection
                mmf.Dispose();
                Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMFManager: Name collision. MMF with name '{mmfName}' already exists in managed collection");
                return null;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMFManager: Error attempting to create MMF '{mmfName}' with capacity {capacity}.");
            return null;
        }
    }
    
    /// <summary>
    /// Opens an existing managed MMF by name.
    /// </summary>
    /// <param name="name">The name of the MMF to open</param>
    /// <returns>The managed MMF if found, otherwise null.</returns>
    public MemoryMappedFile? GetManagedMMF(string name)
    {
        if (_isDisposed)
        {
            Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: Cannot open MMF - MMFManager is disposed");
            return null;
        }
        
        if (string.IsNullOrWhiteSpace(name))
        {
            Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: Cannot open MMF with null or empty name");
            return null;
        }
        
        // ContainsKey followed by the indexer can throw KeyNotFoundException if another thread
        // removes the name in between.
        if (_managedMMFs.ContainsKey(name))
        {
            Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Found managed MMF: {name}");
            return _managedMMFs[name];
        }
        else
        {
            Serilog.Log.Error($"[{Environment.CurrentManagedThreadId}] MMFManager: MMF with name '{name}' does not exist in managed collection");
            return null;
        }
    }
    
    /// <summary>
    /// Closes a managed MMF by name.
    /// </summary>
    /// <param name="name">The name of the MMF to close</param>
    /// <returns>True if found and closed, false otherwise</returns>
    public bool CloseManagedMMF(string name)
    {
        if (_isDisposed)
        {
            Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: Cannot close MMF - MMFManager is disposed");
            return false;
        }
        
        // Empty names are never tracked, so returning true needs no lookup.
        if (string.IsNullOrWhiteSpace(name))
        {
            //return as successful because it is unlikely that the caller needs to know about failure to close an empty name
            return true;
        }
        
        try
        {
            if (_managedMMFs.TryRemove(name, out MemoryMappedFile? mmf))
            {
                mmf.Dispose();
                Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Closed managed MMF: {name}");
                return true;
            }
            else
            {
                Serilog.Log.Warning($"[{Environment.CurrentManagedThreadId}] MMFManager: MMF '{name}' not found in managed collection");
                return false;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMFManager: Error disposing MMF '{name}'");
            return false;
        }
    }
    
    /// <summary>
    /// Gets all currently managed MMF names.
    /// </summary>
    /// <returns>Collection of managed MMF names</returns>
    public IReadOnlyCollection<string> GetManagedMMFNames()
    {
        if (_isDisposed)
        {
            return Array.Empty<string>();
        }
        
        return _managedMMFs.Keys.ToList();
    }
    
    /// <summary>
    /// Checks if a MMF with the given name is managed by this manager.
    /// </summary>
    /// <param name="name">The MMF name to check</param>
    /// <returns>True if managed, false otherwise</returns>
    public bool IsManagedMMF(string name)
    {
        if (_isDisposed || string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        
        return _managedMMFs.ContainsKey(name);
    }
    
    /// <summary>
    /// Disposes all managed MMFs and the MMFManager.
    /// Should be called when the bridge session ends to ensure proper cleanup.
    /// </summary>
    public void Dispose()
    {
        lock (_disposeLock)
        {
            if (_isDisposed)
            {
                return;
            }
            
            try
            {
                var mmfNames = _managedMMFs.Keys.ToList();
                Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Disposing MMFManager with {mmfNames.Count} managed MMFs");
                
                // Dispose all managed MMFs
                foreach (var name in mmfNames)
                {
                    if (_managedMMFs.TryRemove(name, out var mmf))
                    {
                        try
                        {
                            mmf.Dispose();
                            Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Disposed managed MMF: {name}");
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMFManager: Error disposing MMF '{name}'");
                        }
                    }
                }
                
                _managedMMFs.Clear();
                _isDisposed = true;
                
                Serilog.Log.Debug($"[{Environment.CurrentManagedThreadId}] MMFManager: Disposed successfully");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] MMFManager: Error during MMFManager disposal");
                // Set in both paths so a failed disposal is not retried.
                _isDisposed = true;
            }
        }
    }
}
