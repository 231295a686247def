namespace DomainLogic.Parsers.Vsl.Mcdf;

/// <summary>
/// One storage node of a Compound File Binary tree, under construction for <see cref="McdfSerializer"/>.
/// A root node with Storages/Streams populated is the whole file.
/// </summary>
internal class McdfStorage
{
    /// <summary>
    /// Names are matched case-insensitively, so creating a name again with different case replaces
    /// the earlier entry.
    /// </summary>
    internal readonly Dictionary<string, McdfStorage> Storages = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, McdfStreamWriter> Streams = new(StringComparer.OrdinalIgnoreCase);

    public McdfStorage CreateStorage(string name)
    {
        McdfStorage storage = new();
        this.Storages[name] = storage;
        return storage;
    }

    /// <summary>
    /// The returned stream is the same object that the serializer later reads through GetBytes.
    /// </summary>
    public Stream CreateStream(string name)
    {
        McdfStreamWriter stream = new();
        this.Streams[name] = stream;
        return stream;
    }

    /// <summary>
    /// A MemoryStream that snapshots its contents when disposed so <see cref="GetBytes"/> still
    /// works afterwards (callers often dispose the writer before committing it).
    /// </summary>
    internal sealed class McdfStreamWriter : MemoryStream
    {
        private byte[]? finalBytes;

        /// <summary>
        /// Before disposal this reads the live buffer; after disposal it returns the snapshot taken
        /// then.
        /// </summary>
        public byte[] GetBytes() => this.finalBytes ?? this.ToArray();

        protected override void Dispose(bool disposing)
        {
            // The snapshot is taken only once, so disposing twice keeps the first contents.
            if (disposing && this.finalBytes == null)
            {
                this.finalBytes = this.ToArray();
            }

            base.Dispose(disposing);
        }
    }
}
