namespace DomainLogic.Parsers.Vsl.Mcdf;

/// <summary>
/// One 128-byte directory entry of a compound file: a storage or a stream, its place in the red-black
/// sibling tree of its parent, and where its data starts.
/// </summary>
internal sealed class DirectoryEntry
{
    public string Name { get; set; } = "";
    public CfbObjectType Type { get; set; }
    public uint LeftSiblingId { get; set; } = CfbConstants.NoStream;
    public uint RightSiblingId { get; set; } = CfbConstants.NoStream;
    public uint ChildId { get; set; } = CfbConstants.NoStream;
    public uint StartSector { get; set; } = CfbConstants.EndOfChain;
    public ulong StreamSize { get; set; }
}
