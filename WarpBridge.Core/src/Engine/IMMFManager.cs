using System.IO.MemoryMappedFiles;

namespace WarpBridge.Engine;

/// <summary>
/// Interface for managing Memory-Mapped File creation and lifecycle.
/// </summary>
internal interface IMMFManager : IDisposable
{
    /// <summary>
    /// Creates a new MMF with a system-generated name.
    /// </summary>
    /// <param name="capacity">The capacity of the MMF in bytes</param>
    /// <param name="access">The access mode for the MMF</param>
    /// <returns>The actual name of the created MMF</returns>
    string? CreateManagedMMF(long capacity, MemoryMappedFileAccess access = MemoryMappedFileAccess.ReadWrite);

    /// <summary>
    /// Opens an existing managed MMF by name.
    /// </summary>
    /// <param name="name">The name of the MMF to open</param>
    /// <returns>The managed MMF if found, otherwise null.</returns>
    MemoryMappedFile? GetManagedMMF(string name);

    /// <summary>
    /// Closes a managed MMF by name.
    /// </summary>
    /// <param name="name">The name of the MMF to close</param>
    /// <returns>True if found and closed, false otherwise</returns>
    bool CloseManagedMMF(string name);

    /// <summary>
    /// Gets all currently managed MMF names.
    /// </summary>
    /// <returns>Collection of managed MMF names</returns>
    IReadOnlyCollection<string> GetManagedMMFNames();

    /// <summary>
    /// Checks if a MMF with the given name is managed by this manager.
    /// </summary>
    /// <param name="name">The MMF name to check</param>
    /// <returns>True if managed, false otherwise</returns>
    bool IsManagedMMF(string name);
}
