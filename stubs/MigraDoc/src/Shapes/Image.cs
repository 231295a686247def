// Stand-in for MigraDoc's Image (MigraDoc.DocumentObjectModel.Shapes): a picture in a cell, given
// inline as a "base64:"-prefixed string.
namespace MigraDoc.DocumentObjectModel.Shapes;

public class Image
{
    internal Image(string name) => Name = name;

    internal string Name { get; }

    public bool LockAspectRatio { get; set; }

    /// <summary>Unset (zero) takes the picture's natural size.</summary>
    public Unit Width { get; set; }
    public Unit Height { get; set; }

    internal byte[] GetBytes()
    {
        const string prefix = "base64:";
        if (!Name.StartsWith(prefix, StringComparison.Ordinal))
            throw new NotSupportedException("Only inline base64 pictures are supported: " + Name);
        return Convert.FromBase64String(Name.Substring(prefix.Length));
    }
}
