/*
 * Declares how shared-memory files are created, looked up by name and closed, and how the whole
 * manager is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;

namespace WarpBridge
{
    /// <summary>
    /// Abstraction for the shared-memory lifecycle.
    /// </summary>
    internal interface IMMFManager : IDisposable
    {
        /// <summary>
        /// The returned name is the key later passed to GetManagedMMF, CloseManagedMMF and
        /// IsManagedMMF.
        /// </summary>
        string CreateManagedMMF(long capacity, MemoryMappedFileAccess access = MemoryMappedFileAccess.ReadWrite);
        MemoryMappedFile GetManagedMMF(string name);
        bool CloseManagedMMF(string name);
        IReadOnlyCollection<string> GetManagedMMFNames();
        bool IsManagedMMF(string name);
    }
}
