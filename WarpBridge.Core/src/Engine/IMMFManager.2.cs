/*
 * Declares a disposable contract for creating, looking up, listing and closing memory-mapped files
 * that are tracked by a string name.
 */
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using static WarpBridge.Engine.MMFCoordinator;

namespace WarpBridge.Engine
{
    internal interface IMMFManager : IDisposable
    {
        /// <summary>
        /// Returns a string rather than the file itself; callers pass that string as the name
        /// argument to the other members.
        /// </summary>
        public string CreateManagedMMF(long capacity, MemoryMappedFileAccess access = MemoryMappedFileAccess.ReadWrite);
        public MemoryMappedFile GetManagedMMF(string name);
        public bool CloseManagedMMF(string name);
        public IReadOnlyCollection<string> GetManagedMMFNames();

        public bool IsManagedMMF(string name);
    }
}
