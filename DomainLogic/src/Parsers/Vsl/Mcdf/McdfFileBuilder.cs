namespace DomainLogic.Parsers.Vsl.Mcdf;

/// <summary>
/// The root storage of a compound file under construction; <see cref="McdfSerializer.Serialize"/>
/// turns it into the file's bytes.
/// </summary>
internal sealed class McdfFileBuilder : McdfStorage
{
    public byte[] ToArray() => McdfSerializer.Serialize(this);

    public void Save(string fileName) => File.WriteAllBytes(fileName, this.ToArray());
}
