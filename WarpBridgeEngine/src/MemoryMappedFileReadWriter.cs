/*
 * Opens a named memory-mapped file that already exists and hands out views onto byte regions of
 * it. MMFRegionAccessorFactory.Open builds an MMFRegionAccessor, which opens the mapping through
 * IMemoryMappedFileFactory. Each GetReader, GetWriter or GetReadWriter call then maps one region
 * with the matching access and wraps it, so callers see only reads, only writes, or both. The
 * region accessor owns every view it creates and the mapping itself, so no wrapper may be used
 * after it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Read-only wrapper; each offset is relative to the start of the mapped view, not to the start
    /// of the whole file.
    /// </summary>
    internal sealed class MMFViewReader : IMMFReader
    {
        private MemoryMappedViewAccessor _accessor;

        public MMFViewReader(MemoryMappedViewAccessor accessor) => _accessor = accessor;
        public int ReadInt32(long offset) => _accessor.ReadInt32(offset);
        public long ReadInt64(long offset) => _accessor.ReadInt64(offset);
        public void ReadBytes(long offset, byte[] buffer, int arrayOffset, int count)
            => _accessor.ReadArray(offset, buffer, arrayOffset, count);
    }

    /// <summary>
    /// Write-only wrapper; WriteInt32 stores the four bytes of the value at the view-relative
    /// offset.
    /// </summary>
    internal sealed class MMFViewWriter : IMMFWriter
    {
        private MemoryMappedViewAccessor _accessor;

        public MMFViewWriter(MemoryMappedViewAccessor accessor) => _accessor = accessor;

        public void WriteInt32(long offset, int value) => _accessor.Write(offset, value);
        public void WriteBytes(long offset, byte[] buffer, int arrayOffset, int count) 
            => _accessor.WriteArray(offset, buffer, arrayOffset, count);
    }

    internal sealed class MMFViewReadWriter : IMMFReader, IMMFWriter
    {
        private MemoryMappedViewAccessor _accessor;

        public MMFViewReadWriter(MemoryMappedViewAccessor accessor) => _accessor = accessor;
        public int ReadInt32(long offset) => _accessor.ReadInt32(offset);
        public long ReadInt64(long offset) => _accessor.ReadInt64(offset);
        public void ReadBytes(long offset, byte[] buffer, int arrayOffset, int count) 
            => _accessor.ReadArray(offset, buffer, arrayOffset, count);
        public void WriteInt32(long offset, int value) => _accessor.Write(offset, value);
        public void WriteBytes(long offset, byte[] buffer, int arrayOffset, int count) 
            => _accessor.WriteArray(offset, buffer, arrayOffset, count);
    }

    /// <summary>
    /// Every view created here stays in _accessors until Dispose, so each Get call adds one more
    /// open view for the lifetime of this object.
    /// </summary>
    internal sealed class MMFRegionAccessor : IMMFRegionAccessor, IDisposable
    {
        private readonly MemoryMappedFile _mmf;
        private readonly List<MemoryMappedViewAccessor> _accessors = new();

        public MMFRegionAccessor(IMemoryMappedFileFactory factory, string name, MemoryMappedFileRights rights)
            => _mmf = factory.OpenExisting(name, rights);

        public IMMFReader GetReader(long offset, long size)
        {
            // For example, GetReader(16, 8) maps file bytes 16 to 23, and ReadInt32(4) on the
            // returned reader reads file bytes 20 to 23.
            var acc = _mmf.CreateViewAccessor(offset, size, MemoryMappedFileAccess.Read);
            _accessors.Add(acc);
            return new MMFViewReader(acc);
        }

        public IMMFWriter GetWriter(long offset, long size)
        {
            var acc = _mmf.CreateViewAccessor(offset, size, MemoryMappedFileAccess.Write);
            _accessors.Add(acc);
            return new MMFViewWriter(acc);
        }

        public IMMFReader GetReadWriter(long offset, long size)
        {
            var acc = _mmf.CreateViewAccessor(offset, size, MemoryMappedFileAccess.ReadWrite);
            _accessors.Add(acc);
            return new MMFViewReadWriter(acc);
        }

        /// <summary>
        /// Views are disposed first, then the mapping they were created from.
        /// </summary>
        public void Dispose()
        {
            foreach (var acc in _accessors)
                acc.Dispose();

            _mmf.Dispose();
        }
    }

    internal sealed class MMFRegionAccessorFactory : IMMFRegionAccessorFactory
    {
        private IMemoryMappedFileFactory _mmfFactory;

        public MMFRegionAccessorFactory(IMemoryMappedFileFactory mmfFactory)
        {
            _mmfFactory = mmfFactory;
        }

        public IMMFRegionAccessor Open(string name, MemoryMappedFileRights rights)
            => new MMFRegionAccessor(_mmfFactory, name, rights);
    }

    internal class MemoryMappedFileFactory : IMemoryMappedFileFactory
    {
        public MemoryMappedFile CreateNew(string name, long size, MemoryMappedFileAccess access)
        {
            // Named memory-mapped files are only supported on Windows, so the call fails early
            // here with PlatformNotSupportedException on other platforms.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException("MemoryMappedFile operations are only supported on Windows platform.");

            return MemoryMappedFile.CreateNew(name, size, access);
        }

        /// <summary>
        /// Opens an existing mapping by name only; it does not create one.
        /// </summary>
        public MemoryMappedFile OpenExisting(string name, MemoryMappedFileRights rights)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException("MemoryMappedFile operations are only supported on Windows platform.");

            return MemoryMappedFile.OpenExisting(name, rights);
        }
    }
}
