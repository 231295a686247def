using System.IO.Compression;
using System.Text;
using DomainLogic.Parsers.Vsl;
using DomainLogic.Parsers.Vsl.Mcdf;

namespace DomainLogic.Tests;

/// <summary>
/// The legacy .VSL file is a compound file (MS-CFB) of storages and streams; the object sections
/// are zipped text, the header streams are variants. The test files are built with the format's
/// own rules (McdfSerializer) and read back through the importer's reader.
/// </summary>
public class LegacyFileTests
{
    internal static byte[] Variant(string value)
    {
        var text = Encoding.Latin1.GetBytes(value);
        var bytes = new List<byte>();
        bytes.AddRange(BitConverter.GetBytes((ushort)8)); // VT_BSTR
        bytes.AddRange(BitConverter.GetBytes((ushort)text.Length));
        bytes.AddRange(text);
        return bytes.ToArray();
    }

    internal static byte[] ZippedSection(string text)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var entry = new StreamWriter(zip.CreateEntry("Data").Open());
            entry.Write(text);
        }
        // A few bytes of the program's own go before the zip, as the sections carry.
        return [1, 0, 0, 0, .. memory.ToArray()];
    }

    internal static void Write(McdfStorage storage, string name, byte[] bytes)
    {
        using var stream = storage.CreateStream(name);
        stream.Write(bytes);
    }

    [Fact]
    public void Header_and_sections_are_read_from_the_compound_file()
    {
        var root = new McdfFileBuilder();
        var header = root.CreateStorage("Header");
        Write(header, "Program Name", Variant("Visual"));
        Write(header, "File Version", Variant("1.1"));
        Write(root.CreateStorage("Project Properties"), "Data", [.. Variant("Title"), .. Variant("Office"), .. Variant("Number"), .. Variant("42")]);
        // A section larger than the mini-stream cutoff lives in ordinary sectors.
        var solids = new StringBuilder();
        for (int i = 0; i < 400; i++) solids.Append($"Comment\r\nline {i} of padding text\r\n");
        var big = Encoding.ASCII.GetBytes(solids.ToString());
        Assert.True(big.Length > 4096);
        Write(root.CreateStorage("Objects").CreateStorage("SOLIDS"), "Data", big);

        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.vsl");
        root.Save(path);
        try
        {
            using var file = VslCompoundFile.OpenRead(path);
            var metadata = VslHeaderParser.Parse(file);
            Assert.Equal("Visual", metadata.ProgramName);
            Assert.Equal("Office", metadata.ProjectTitle);
            Assert.Equal("42", metadata.ProjectNumber);
            Assert.True(metadata.IsSupported);

            // Both separators and any case find the stream; its bytes come back whole.
            using var stream = file.TryOpenStream("objects/solids\\DATA");
            Assert.NotNull(stream);
            Assert.Equal(big, ((MemoryStream)stream!).ToArray());
            Assert.Null(file.TryOpenStream("Objects\\SOLIDS"));   // a storage is not a stream
            Assert.Null(file.TryOpenStream("Objects\\MISSING\\Data"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void A_zipped_section_decodes_to_its_text()
    {
        var text = "Solid\r\nName\r\n\"Room 1\"\r\nEnd Solid\r\n";
        Assert.Equal(text, VslTextSectionDecoder.Decode(new MemoryStream(ZippedSection(text))));
    }

    [Fact]
    public void A_plain_section_saved_with_a_byte_order_mark_decodes_without_the_mark()
    {
        var text = "Solid\r\nName\r\n\"Room 1\"\r\nEnd Solid\r\n";
        Assert.Equal(text, VslTextSectionDecoder.Decode(new MemoryStream([.. Encoding.UTF8.GetPreamble(), .. Encoding.ASCII.GetBytes(text)])));
    }

    [Fact]
    public void A_file_without_the_signature_is_refused()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[1024]);
        try
        {
            Assert.Throws<InvalidDataException>(() => VslCompoundFile.OpenRead(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
