using System;
using System.IO.MemoryMappedFiles;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Lease over a region of a named MemoryMappedFile.
    /// Dispose the accessor when finished.
    /// </summary>
    internal interface IMMFRegionAccessor : IDisposable
    {
        IMMFReader GetReader(long offset, long size);
        IMMFWriter GetWriter(long offset, long size);
        /// <summary>
        /// The returned object is cast to IMMFWriter by callers, so any implementation must return
        /// something that both reads and writes.
        /// </summary>
        IMMFReader GetReadWriter(long offset, long size);
    }

    /// <summary>
    /// Factory that opens an <see cref="IMMFRegionAccessor"/> over a named MMF.
    /// </summary>
    internal interface IMMFRegionAccessorFactory
    {
        /// <summary>
        /// The returned accessor must be disposed after each use, because callers open a new one
        /// per operation.
        /// </summary>
        IMMFRegionAccessor Open(string name, MemoryMappedFileRights rights);
    }
}
