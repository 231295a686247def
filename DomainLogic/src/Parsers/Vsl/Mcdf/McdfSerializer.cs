/*
 * Writes a storage tree as one Compound File Binary byte array with 4096-byte sectors and 64-byte
 * mini sectors. Build first walks the tree depth-first, giving each storage and stream a directory
 * entry and storing each stream's bytes in the mini stream if it is under one sector, or in
 * regular sectors otherwise. It then appends the mini stream, MiniFAT, directory and FAT sectors,
 * each as a chain at the end of sectorData, and writes the header in front. The instance lists are
 * shared state filled in that order, so each instance serves one Build call, which Serialize
 * ensures by creating a new one.
 */
using System.Buffers.Binary;
using System.Text;

namespace DomainLogic.Parsers.Vsl.Mcdf;

/// <summary>
/// Serializes a tree of <see cref="McdfStorage"/> / streams into a Compound File Binary blob,
/// following MS-CFB: FAT cleanly chained from the front, a directory CHAIN, and a DIFAT array in
/// the header. Used only to generate test data for <see cref="McdfReader"/>; not a general CFB writer.
/// </summary>
internal sealed class McdfSerializer
{
    /// <summary>
    /// 4096 equals 2^12, matching sectorShift in BuildHeader; a version 4 header uses this size.
    /// </summary>
    private const int SectorSize = 4096;
    /// <summary>
    /// 64 equals 2^6, matching miniSectorShift in BuildHeader.
    /// </summary>
    private const int MiniSectorSize = 64;
    /// <summary>
    /// Each FAT entry is a 4-byte uint, so one sector holds 1024 links.
    /// </summary>
    private const int EntriesPerFatSector = SectorSize / 4;

    /// <summary>
    /// Body sectors in file order: list index n is sector number n, and the header precedes them
    /// without being counted.
    /// </summary>
    private readonly List<byte[]> sectorData = [];
    /// <summary>
    /// fatLinks[n] is the next-sector link for sectorData[n], so every append to one list is
    /// matched by an append to the other.
    /// </summary>
    private readonly List<uint> fatLinks = [];
    /// <summary>
    /// Concatenated 64-byte mini sectors; it becomes the root entry's stream, and mini sector k
    /// starts at byte k*64.
    /// </summary>
    private readonly MemoryStream miniStreamBuffer = new();
    /// <summary>
    /// miniFatLinks[k] is the next-mini-sector link for mini sector k.
    /// </summary>
    private readonly List<uint> miniFatLinks = [];
    /// <summary>
    /// A directory entry's ID is its index here, so entries are only ever appended.
    /// </summary>
    private readonly List<DirectoryEntry> entries = [];

    public static byte[] Serialize(McdfFileBuilder root) => new McdfSerializer().Build(root);

    private byte[] Build(McdfFileBuilder root)
    {
        // Entry 0 is always the root storage; its child tree is built by BuildChildren below.
        DirectoryEntry rootEntry = new() { Name = "Root Entry", Type = CfbObjectType.RootStorage };
        // Added before BuildChildren so the root takes ID 0 and every descendant receives a higher
        // ID.
        entries.Add(rootEntry);
        // Must run before the mini stream is read, because BuildChildren fills miniStreamBuffer
        // and appends the sectors of large streams.
        rootEntry.ChildId = this.BuildChildren(root);
        byte[] miniStream = miniStreamBuffer.ToArray();
        // The mini stream is stored as a regular chain placed after any large stream sectors; if
        // no small stream exists, it is empty and StartSector becomes EndOfChain.
        rootEntry.StartSector = this.AllocateChain(miniStream);
        rootEntry.StreamSize = (ulong)miniStream.Length;


        // MiniFAT
        uint firstMiniFatSector = CfbConstants.EndOfChain;
        int numMiniFatSectors = 0;
        if (miniFatLinks.Count > 0)
        {
            // Pads the table to whole sectors with FreeSect; for example, 3 mini sectors become
            // 1024 entries, 1021 of them free.
            List<uint> paddedMiniFat = this.PadToMultiple(miniFatLinks, EntriesPerFatSector, CfbConstants.FreeSect);
            // AllocateChain only appends, so the difference in sectorData.Count is the number of
            // sectors it used.
            int before = sectorData.Count;
            firstMiniFatSector = this.AllocateChain(this.SerializeUInt32Array(paddedMiniFat));
            numMiniFatSectors = sectorData.Count - before;
        }

        // Directory chain
        byte[] dirBytes = this.SerializeDirectoryEntries();
        int dirBefore = sectorData.Count;
        // The directory is serialized after every entry has its sibling, child, start and size
        // fields set.
        uint firstDirectorySector = this.AllocateChain(dirBytes);
        int numDirectorySectors = sectorData.Count - dirBefore;

        // FAT sectors (allocated last — no FAT sector links back onto FAT data).
        int numFatSectors = ComputeFatSectorCount(sectorData.Count);
        // FAT locations are written only into the header array, with no DIFAT sectors, so any file
        // needing more FAT sectors than that array holds is refused.
        if (numFatSectors > CfbConstants.HeaderDifatCount)
        {
            throw new NotSupportedException(
                $"McdfSerializer only supports files small enough to need no more than {CfbConstants.HeaderDifatCount} FAT sectors (needed {numFatSectors}). "
                + "This writer is for test fixtures only.");
        }

        // FAT sectors go last. Each one is marked FatSect in fatLinks and starts as a blank
        // placeholder, because its contents depend on links added in this same loop.
        uint[] fatSectorIndices = new uint[numFatSectors];
        for (int fatIndex = 0; fatIndex < numFatSectors; fatIndex++)
        {
            fatSectorIndices[fatIndex] = (uint)sectorData.Count;
            fatLinks.Add(CfbConstants.FatSect);
            sectorData.Add(new byte[SectorSize]);
        }

        // ComputeFatSectorCount counted these sectors too, so padding the links to a multiple of
        // 1024 yields exactly numFatSectors*SectorSize bytes.
        byte[] fatBytes = this.SerializeUInt32Array(this.PadToMultiple(fatLinks, EntriesPerFatSector, CfbConstants.FreeSect));
        for (int fatIndex = 0; fatIndex < numFatSectors; fatIndex++)
        {
            Array.Copy(fatBytes, fatIndex * SectorSize, sectorData[(int)fatSectorIndices[fatIndex]], 0, SectorSize);
        }

        byte[] header = BuildHeader(numDirectorySectors, numFatSectors, firstDirectorySector,
            firstMiniFatSector, numMiniFatSectors, fatSectorIndices);

        using MemoryStream output = new();
        // The header occupies the first 4096 bytes, so sector n begins at byte (n+1)*4096.
        output.Write(header);
        foreach (byte[] sector in sectorData)
        {
            output.Write(sector);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Child storages get their IDs before their own subtrees, then the streams follow; the method
    /// returns the root ID of the sibling tree, or NoStream if the node has no children.
    /// </summary>
    private uint BuildChildren(McdfStorage node)
    {
        List<(string Name, uint EntryId)> childIds = [];

        foreach ((string childName, McdfStorage childStorage) in node.Storages)
        {
            DirectoryEntry childEntry = new() { Name = childName, Type = CfbObjectType.Storage };
            uint childEntryId = (uint)entries.Count;
            entries.Add(childEntry);
            childEntry.ChildId = this.BuildChildren(childStorage);
            childIds.Add((childName, childEntryId));
        }

        foreach ((string streamName, McdfStorage.McdfStreamWriter streamWriter) in node.Streams)
        {
            DirectoryEntry streamEntry = new() { Name = streamName, Type = CfbObjectType.Stream };
            uint streamEntryId = (uint)entries.Count;
            entries.Add(streamEntry);

            byte[] bytes = streamWriter.GetBytes();
            // Streams under one sector go to the mini stream and others to regular sectors; an
            // empty stream gets EndOfChain from either allocator.
            if (bytes.Length < SectorSize)
            {
                streamEntry.StartSector = this.AllocateMiniChain(bytes);
            }
            else
            {
                streamEntry.StartSector = this.AllocateChain(bytes);
            }
            streamEntry.StreamSize = (ulong)bytes.Length;
            childIds.Add((streamName, streamEntryId));
        }

        return this.BuildSiblingBst(childIds);
    }

    /// <summary>
    /// Builds a balanced binary search tree over <paramref name="children"/>, ordered shorter name
    /// first, then by case-insensitive ordinal comparison.
    /// </summary>
    private uint BuildSiblingBst(List<(string Name, uint EntryId)> children)
    {

        // Shorter names sort first, so "B" precedes "AA"; names of equal length are compared
        // case-insensitively.
        children.Sort((a, b) => a.Name.Length != b.Name.Length
            ? a.Name.Length - b.Name.Length
            : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        // Takes the middle index as the subtree root and recurses on each half; for four children,
        // indices 0..3, the root is 1, its left is 0 and its right is 2 with right child 3.
        uint BuildRange(int low, int high)
        {
            if (low > high)
            {
                // An empty range marks a missing sibling with NoStream.
                return CfbConstants.NoStream;
            }

            int middle = (low + high) / 2;
            uint entryId = children[middle].EntryId;
            entries[(int)entryId].LeftSiblingId = BuildRange(low, middle - 1);
            entries[(int)entryId].RightSiblingId = BuildRange(middle + 1, high);
            return entryId;
        }

        return BuildRange(0, children.Count - 1);
    }

    /// <summary>
    /// Writes <paramref name="data"/> as a regular-FAT chain appended at the end of <see cref="sectorData"/>.
    /// Returns the start sector, or <c>0xFFFFFFFE</c> (end-of-chain) for empty data.
    /// </summary>
    private uint AllocateChain(byte[] data)
    {
        if (data.Length == 0)
        {
            return CfbConstants.EndOfChain;
        }

        uint startSector = (uint)sectorData.Count;
        // Ceiling division: 5000 bytes take 2 sectors, the second holding 904 data bytes followed
        // by zeros.
        int sectorCount = (data.Length + SectorSize - 1) / SectorSize;
        for (int i = 0; i < sectorCount; i++)
        {
            byte[] sector = new byte[SectorSize];
            int chunkLength = Math.Min(SectorSize, data.Length - (i * SectorSize));
            Array.Copy(data, i * SectorSize, sector, 0, chunkLength);
            sectorData.Add(sector);
            // startSector is the count before appending, so the chain's sectors are consecutive
            // and each links to the next, the last to EndOfChain.
            fatLinks.Add(i < sectorCount - 1 ? (uint)(startSector + i + 1) : CfbConstants.EndOfChain);
        }

        return startSector;
    }

    /// <summary>
    /// Writes <paramref name="data"/> as a MiniFAT chain appended to the Root Entry's mini stream.
    /// Returns the start mini-sector. Only valid for data &lt; one sector.
    /// </summary>
    private uint AllocateMiniChain(byte[] data)
    {
        if (data.Length == 0)
        {
            return CfbConstants.EndOfChain;
        }

        uint startMiniSector = (uint)miniFatLinks.Count;
        // For example, 100 bytes take 2 mini sectors, with 36 data bytes in the second.
        int miniSectorCount = (data.Length + MiniSectorSize - 1) / MiniSectorSize;
        for (int i = 0; i < miniSectorCount; i++)
        {
            byte[] miniSector = new byte[MiniSectorSize];
            int chunkLength = Math.Min(MiniSectorSize, data.Length - (i * MiniSectorSize));
            Array.Copy(data, i * MiniSectorSize, miniSector, 0, chunkLength);
            // Whole 64-byte units are written, keeping the buffer length a multiple of
            // MiniSectorSize so that mini sector k stays at offset k*64.
            miniStreamBuffer.Write(miniSector);
            miniFatLinks.Add(i < miniSectorCount - 1 ? (uint)(startMiniSector + i + 1) : CfbConstants.EndOfChain);
        }

        return startMiniSector;
    }

    /// <summary>
    /// Fixed-point search: with 2000 data sectors, 1 FAT sector gives (2000+1+1023)/1024 = 2
    /// needed, and 2 gives (2000+2+1023)/1024 = 2, so the result is 2.
    /// </summary>
    private static int ComputeFatSectorCount(int dataSectorCount)
    {
        // Solved by iteration because the FAT must also map its own (solved) size.
        int fatSectors = 1;
        // Caps the iteration; the exception below fires only if no stable count is found within
        // 1000 rounds.
        for (int i = 0; i < 1000; i++)
        {
            int needed = (dataSectorCount + fatSectors + EntriesPerFatSector - 1) / EntriesPerFatSector;
            if (needed == fatSectors)
            {
                return fatSectors;
            }

            fatSectors = needed;
        }

        throw new InvalidOperationException("FAT sector count did not converge.");
    }

    private List<uint> PadToMultiple(List<uint> values, int multiple, uint padValue)
    {
        // Copies into a new list, so the caller's list is left unpadded.
        List<uint> padded = new(values);
        int remainder = padded.Count % multiple;
        if (remainder != 0)
        {
            padded.AddRange(Enumerable.Repeat(padValue, multiple - remainder));
        }
        return padded;
    }

    /// <summary>
    /// Each value becomes 4 little-endian bytes at offset index*4.
    /// </summary>
    private byte[] SerializeUInt32Array(List<uint> values)
    {
        byte[] bytes = new byte[values.Count * 4];
        for (int index = 0; index < values.Count; index++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(index * 4), values[index]);
        }
        return bytes;
    }

    private byte[] SerializeDirectoryEntries()
    {
        const int entriesPerSector = SectorSize / CfbConstants.DirectoryEntrySize;
        // Rounds up to whole directory sectors; the extra slots stay zero apart from the link
        // fields set below.
        int sectorCount = (entries.Count + entriesPerSector - 1) / entriesPerSector;
        int totalEntries = sectorCount * entriesPerSector;
        byte[] bytes = new byte[totalEntries * CfbConstants.DirectoryEntrySize];

        for (int index = 0; index < entries.Count; index++)
        {
            WriteDirectoryEntry(bytes, index * CfbConstants.DirectoryEntrySize, entries[index]);
        }

        for (int index = entries.Count; index < totalEntries; index++)
        {
            int offset = index * CfbConstants.DirectoryEntrySize;
            // Unused slots get NoStream links at the same offsets WriteDirectoryEntry uses.
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + 68), CfbConstants.NoStream); // left sibling
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + 72), CfbConstants.NoStream); // right sibling
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + 76), CfbConstants.NoStream); // child
        }
        return bytes;
    }

    private static void WriteDirectoryEntry(byte[] bytes, int offset, DirectoryEntry entry)
    {
        const int nameOffset = 0;
        const int nameLengthOffset = 64;
        const int typeOffset = 66;
        const int colorOffset = 67;
        const int leftSiblingOffset = 68;
        const int rightSiblingOffset = 72;
        const int childOffset = 76;
        const int startSectorOffset = 116;
        const int streamSizeOffset = 120;

        byte[] nameBytes = Encoding.Unicode.GetBytes(entry.Name);
        // 62 bytes is 31 UTF-16 characters, which leaves room for the 2-byte terminator in the
        // 64-byte name field; the terminator itself comes from the zeroed array.
        if (nameBytes.Length > 62)
        {
            throw new NotSupportedException($"Directory entry name '{entry.Name}' is too long for MS-CFB (max 31 characters).");
        }

        nameBytes.CopyTo(bytes, offset + nameOffset);
        // For example, "Root Entry" is 10 characters, so 20 bytes, and the stored length is 22.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset + nameLengthOffset), (ushort)(nameBytes.Length + 2)); // includes the 2-byte null terminator
        bytes[offset + typeOffset] = (byte)entry.Type;
        bytes[offset + colorOffset] = 1; // black
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + leftSiblingOffset), entry.LeftSiblingId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + rightSiblingOffset), entry.RightSiblingId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + childOffset), entry.ChildId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + startSectorOffset), entry.StartSector);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(offset + streamSizeOffset), entry.StreamSize);
    }

    private static byte[] BuildHeader(
        int numDirectorySectors,
        int numFatSectors,
        uint firstDirectorySector,
        uint firstMiniFatSector,
        int numMiniFatSectors,
        uint[] fatSectorIndices)
    {
        const ushort minorVersion = 0x3E;
        const ushort majorVersion = 4;
        const ushort byteOrder = 0xFFFE;
        const ushort sectorShift = 12;
        const ushort miniSectorShift = 6;

        byte[] header = new byte[SectorSize];
        CfbConstants.Signature.CopyTo(header, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x18), minorVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x1A), majorVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x1C), byteOrder);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x1E), sectorShift);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x20), miniSectorShift);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x28), (uint)numDirectorySectors);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x2C), (uint)numFatSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x30), firstDirectorySector);
        // Writes the mini stream cutoff field as SectorSize, which matches the bytes.Length <
        // SectorSize test in BuildChildren.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x38), SectorSize);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x3C), firstMiniFatSector);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x40), (uint)numMiniFatSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x44), CfbConstants.EndOfChain); // firstDifat = none
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x48), 0); // numDifat

        // Fills every header DIFAT slot, listing FAT sector numbers first and FreeSect in the
        // unused slots.
        for (int difatIndex = 0; difatIndex < CfbConstants.HeaderDifatCount; difatIndex++)
        {
            uint fatSectorIndex = difatIndex < fatSectorIndices.Length ? fatSectorIndices[difatIndex] : CfbConstants.FreeSect;
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x4C + (difatIndex * 4)), fatSectorIndex);
        }

        return header;
    }
}
