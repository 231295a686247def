namespace DomainData.Entity.FileFormats;

/// <summary>
/// A file kept inside the project: its name, extension, bytes and where it came from.
/// </summary>
public class BaseFile : BaseEntity
{
    public BaseFile() { }

    /// <summary>
    /// Reads the file at the path.
    /// </summary>
    public BaseFile(string path)
        : this(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path), Path.GetExtension(path), path) { }

    public BaseFile(byte[] data, string name, string extension, string sourcePath)
    {
        Data = data;
        Name = name;
        Extension = extension;
        SourcePath = sourcePath;
    }

    public string Name { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public byte[] Data { get; set; } = [];
    public string SourcePath { get; set; } = string.Empty;
}
