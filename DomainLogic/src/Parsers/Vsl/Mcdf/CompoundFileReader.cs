/*
 * Loads a compound file from bytes and answers lookups of directory entries and stream contents.
 * The constructor parses everything up front in a fixed order: it checks the header, gathers the
 * FAT sector locations and fills fat, and only then reads the MiniFAT and directory, because
 * ReadChain follows its links through fat. TryFindChild walks the loaded entries. OpenStreamData
 * gets a stream's bytes either through ReadChain or through the mini stream, which is read from
 * the root entry's chain on first need and then kept.
 */
using System.Buffers.Binary;
using System.Text;

namespace DomainLogic.Parsers.Vsl.Mcdf;

/// <summary>
/// Reads a Compound File Binary (MS-CFB) file: the header, the FAT (from the header's DIFAT array
/// and any DIFAT sectors), the MiniFAT, the directory, and the data of streams, whether kept in
/// regular sectors or in the mini stream. The whole file is read into memory when opened.
/// </summary>
internal sealed class CompoundFileReader
{
    /// <summary>
    /// The whole file; sector n starts at (n + 1) * sectorSize because the header fills the first
    /// sector-sized slot.
    /// </summary>
    private readonly byte[] data;
    private readonly int sectorSize;
    private readonly int miniSectorSize;
    /// <summary>
    /// Taken from the header rather than CfbConstants.MiniStreamCutoff; streams smaller than it are
    /// stored in the mini stream.
    /// </summary>
    private readonly uint miniStreamCutoff;
    /// <summary>
    /// One entry per regular sector, holding the next sector of its chain or a marker above
    /// MaxRegSect.
    /// </summary>
    private readonly uint[] fat;
    private readonly uint[] miniFat;
    private readonly List<DirectoryEntry> entries;
    /// <summary>
    /// Filled on the first small-stream read and reused afterwards.
    /// </summary>
    private byte[]? miniStream;

    /// <summary>
    /// The first directory entry is the root storage; with an empty directory there is none.
    /// </summary>
    public DirectoryEntry? Root => entries.Count > 0 ? entries[0] : null;

    private CompoundFileReader(byte[] data)
    {
        this.data = data;
        // The header is 512 bytes, so anything shorter is rejected before any field is read.
        if (data.Length < 512 || !data.AsSpan(0, 8).SequenceEqual(CfbConstants.Signature))
        {
            throw new InvalidDataException("Not a compound file: the signature is missing.");
        }

        ushort sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0x1E));
        ushort miniSectorShift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0x20));
        // Only 512- and 4096-byte sectors are accepted, e.g. shift 9 gives 1 << 9 = 512; the mini
        // sector shift is not checked.
        if (sectorShift != 9 && sectorShift != 12)
        {
            throw new InvalidDataException($"Unsupported sector shift {sectorShift}.");
        }
        sectorSize = 1 << sectorShift;
        miniSectorSize = 1 << miniSectorShift;

        uint numFatSectors = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x2C));
        uint firstDirectorySector = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x30));
        miniStreamCutoff = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x38));
        uint firstMiniFatSector = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x3C));
        uint firstDifatSector = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x44));
        uint numDifatSectors = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x48));

        // FAT sector locations: the first 109 in the header, the rest in the DIFAT sector chain,
        // whose last entry in each sector links to the next DIFAT sector.
        List<uint> fatSectors = [];
        // Stops at numFatSectors, so unused header slots are not taken as FAT sectors.
        for (int i = 0; i < CfbConstants.HeaderDifatCount && fatSectors.Count < numFatSectors; i++)
        {
            fatSectors.Add(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x4C + (i * 4))));
        }
        uint difatSector = firstDifatSector;
        int linksPerSector = sectorSize / 4;
        // Ends after numDifatSectors sectors or when the link is a marker above MaxRegSect, such
        // as EndOfChain.
        for (uint d = 0; d < numDifatSectors && difatSector <= CfbConstants.MaxRegSect; d++)
        {
            ReadOnlySpan<byte> sector = SectorSpan(difatSector);
            // Each DIFAT sector holds linksPerSector - 1 locations plus a link; with 512-byte
            // sectors that is 127 locations.
            for (int i = 0; i < linksPerSector - 1 && fatSectors.Count < numFatSectors; i++)
            {
                fatSectors.Add(BinaryPrimitives.ReadUInt32LittleEndian(sector.Slice(i * 4)));
            }
            difatSector = BinaryPrimitives.ReadUInt32LittleEndian(sector.Slice((linksPerSector - 1) * 4));
        }

        // Each FAT sector adds linksPerSector entries, e.g. two 512-byte FAT sectors give 256.
        fat = new uint[fatSectors.Count * linksPerSector];
        for (int f = 0; f < fatSectors.Count; f++)
        {
            ReadOnlySpan<byte> sector = SectorSpan(fatSectors[f]);
            for (int i = 0; i < linksPerSector; i++)
            {
                fat[(f * linksPerSector) + i] = BinaryPrimitives.ReadUInt32LittleEndian(sector.Slice(i * 4));
            }
        }

        // A start marker above MaxRegSect gives an empty chain, so a file with no MiniFAT gets an
        // empty array.
        miniFat = ToUInt32Array(ReadChain(firstMiniFatSector));

        byte[] directory = ReadChain(firstDirectorySector);
        entries = new List<DirectoryEntry>(directory.Length / CfbConstants.DirectoryEntrySize);
        // Each entry is 128 bytes, so a 512-byte sector holds four; a trailing remainder shorter
        // than an entry is ignored.
        for (int offset = 0; offset + CfbConstants.DirectoryEntrySize <= directory.Length; offset += CfbConstants.DirectoryEntrySize)
        {
            entries.Add(ReadDirectoryEntry(directory.AsSpan(offset, CfbConstants.DirectoryEntrySize)));
        }
        // Version 3 files (512-byte sectors) may leave the high half of the size unset.
        if (sectorSize == 512)
        {
            foreach (DirectoryEntry entry in entries)
            {
                // Keeps only the low 32 bits of the size.
                entry.StreamSize &= 0xFFFFFFFF;
            }
        }
    }

    public static CompoundFileReader Open(string fileName) => new(File.ReadAllBytes(fileName));

    public static CompoundFileReader Open(byte[] bytes) => new(bytes);

    /// <summary>
    /// Finds a child of a storage by name, walking the parent's sibling tree in the format's order
    /// (shorter names first, then case-insensitive ordinal). Returns null when there is none.
    /// </summary>
    public DirectoryEntry? TryFindChild(DirectoryEntry parent, string name)
    {
        uint id = parent.ChildId;
        int guard = 0;
        // The guard ends the walk after entries.Count + 1 steps, so a looping tree cannot spin
        // forever; an out-of-range id ends the search.
        while (id != CfbConstants.NoStream && id < entries.Count && guard++ <= entries.Count)
        {
            DirectoryEntry entry = entries[(int)id];
            int compare = CompareNames(name, entry.Name);
            if (compare == 0)
            {
                return entry;
            }
            // Names that sort before the entry's name are found on the left.
            id = compare < 0 ? entry.LeftSiblingId : entry.RightSiblingId;
        }
        return null;
    }

    /// <summary>
    /// The whole data of a stream, from the mini stream when it is smaller than the cutoff.
    /// </summary>
    public Stream OpenStreamData(DirectoryEntry entry)
    {
        // The checked cast throws OverflowException for sizes above int.MaxValue instead of
        // wrapping.
        int size = checked((int)entry.StreamSize);
        byte[] bytes;
        // Strictly smaller goes to the mini stream; with a cutoff of 4096, a 4095-byte stream
        // does, a 4096-byte one does not.
        if (entry.StreamSize < miniStreamCutoff)
        {
            // The root entry's start sector heads the mini stream, which is stored as an ordinary
            // chain.
            miniStream ??= ReadChain(entries[0].StartSector);
            bytes = new byte[size];
            int written = 0;
            uint sector = entry.StartSector;
            int guard = 0;
            while (written < size && sector <= CfbConstants.MaxRegSect && guard++ <= miniFat.Length)
            {
                // The last mini sector may be partly used; e.g. 100 bytes with 64-byte mini
                // sectors copies 64, then 36.
                int count = Math.Min(miniSectorSize, size - written);
                Array.Copy(miniStream, (long)sector * miniSectorSize, bytes, written, count);
                written += count;
                // A sector outside the MiniFAT is treated as the end of the chain.
                sector = sector < miniFat.Length ? miniFat[sector] : CfbConstants.EndOfChain;
            }
            if (written < size)
            {
                throw new InvalidDataException($"Stream '{entry.Name}' ends early in the mini stream.");
            }
        }
        else
        {
            // Whole sectors are read, so the chain is usually longer than the stream and is cut to
            // size.
            byte[] chain = ReadChain(entry.StartSector);
            if (chain.Length < size)
            {
                throw new InvalidDataException($"Stream '{entry.Name}' ends early.");
            }
            bytes = chain.AsSpan(0, size).ToArray();
        }
        return new MemoryStream(bytes, writable: false);
    }

    private static int CompareNames(string a, string b)
    {
        // Length decides first, e.g. "ZZ" sorts before "ABC".
        if (a.Length != b.Length)
        {
            return a.Length - b.Length;
        }
        // Uppercasing both sides makes "abc" and "ABC" compare equal.
        return string.Compare(a.ToUpperInvariant(), b.ToUpperInvariant(), StringComparison.Ordinal);
    }

    private ReadOnlySpan<byte> SectorSpan(uint sector)
    {
        // Sector 0 of a 512-byte-sector file starts at offset 512.
        long offset = ((long)sector + 1) * sectorSize;
        if (offset + sectorSize > data.Length)
        {
            // The last sector of a file may be cut short; what is there is read as is.
            if (offset >= data.Length)
            {
                throw new InvalidDataException($"Sector {sector} lies past the end of the file.");
            }
            byte[] padded = new byte[sectorSize];
            // The missing tail of the padded copy stays zero.
            Array.Copy(data, offset, padded, 0, data.Length - offset);
            return padded;
        }
        return data.AsSpan((int)offset, sectorSize);
    }

    private byte[] ReadChain(uint start)
    {
        using MemoryStream output = new();
        uint sector = start;
        int guard = 0;
        // Every value above MaxRegSect, such as EndOfChain or FreeSect, ends the chain; with a
        // marker as the start nothing is read.
        while (sector <= CfbConstants.MaxRegSect)
        {
            // A chain longer than the FAT must revisit a sector.
            if (guard++ > fat.Length)
            {
                throw new InvalidDataException("The sector chain loops.");
            }
            output.Write(SectorSpan(sector));
            // A sector beyond the FAT ends the chain rather than indexing out of range.
            sector = sector < fat.Length ? fat[sector] : CfbConstants.EndOfChain;
        }
        return output.ToArray();
    }

    private static uint[] ToUInt32Array(byte[] bytes)
    {
        // Trailing bytes that do not fill four are dropped.
        uint[] values = new uint[bytes.Length / 4];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(i * 4));
        }
        return values;
    }

    private static DirectoryEntry ReadDirectoryEntry(ReadOnlySpan<byte> raw)
    {
        // The length is in bytes and includes the terminating null, e.g. "Root Entry" has 10
        // characters and a length of 22.
        ushort nameLength = BinaryPrimitives.ReadUInt16LittleEndian(raw.Slice(64));
        // The length counts the terminating null character.
        int nameBytes = Math.Clamp(nameLength - 2, 0, 62);
        // Clamping to 62 bytes keeps decoding inside the 64-byte name field; a length of 0 or 1
        // gives an empty name.
        return new DirectoryEntry
        {
            Name = Encoding.Unicode.GetString(raw.Slice(0, nameBytes)),
            Type = (CfbObjectType)raw[66],
            LeftSiblingId = BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(68)),
            RightSiblingId = BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(72)),
            ChildId = BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(76)),
            StartSector = BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(116)),
            StreamSize = BinaryPrimitives.ReadUInt64LittleEndian(raw.Slice(120)),
        };
    }
}
