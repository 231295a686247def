namespace DomainData.Entity.FileFormats;

/// <summary>
/// A host family file (.rfa) with the catalogue number it was made for.
/// </summary>
public class RfaFile : BaseFile
{
    public RfaFile() { }

    /// <summary>
    /// Reads the family file at the path.
    /// </summary>
    public RfaFile(string path, string catalog) : base(path)
    {
        RfaCatalog = catalog;
    }

    public string RfaCatalog { get; set; } = string.Empty;
}
