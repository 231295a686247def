namespace DomainLogic.Parsers.Vsl.Mcdf;

/// <summary>
/// Fixed values of the Compound File Binary format (MS-CFB) used by the reader and the serializer.
/// </summary>
internal static class CfbConstants
{
    /// <summary>
    /// The eight bytes every compound file starts with.
    /// </summary>
    public static readonly byte[] Signature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    public const uint MaxRegSect = 0xFFFFFFFA;
    public const uint DifSect = 0xFFFFFFFC;
    public const uint FatSect = 0xFFFFFFFD;
    public const uint EndOfChain = 0xFFFFFFFE;
    public const uint FreeSect = 0xFFFFFFFF;
    public const uint NoStream = 0xFFFFFFFF;

    public const int HeaderDifatCount = 109;
    public const int DirectoryEntrySize = 128;
    public const uint MiniStreamCutoff = 4096;
}
