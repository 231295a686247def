using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace PDFDrawing.Tests;

/// <summary>Saves a document and opens it again, as a reader of the file would.</summary>
internal static class PdfReadBack
{
    internal static PdfDocument SaveAndOpen(PdfDocument document)
    {
        var stream = new MemoryStream();
        document.Save(stream, false);
        stream.Position = 0;
        return PdfReader.Open(stream, PdfDocumentOpenMode.Import);
    }

    /// <summary>The content-stream operators of the page, with their operands, in order.</summary>
    internal static List<COperator> Operators(PdfPage page)
    {
        var result = new List<COperator>();
        Collect(ContentReader.ReadContent(page), result);
        return result;
    }

    private static void Collect(CSequence sequence, List<COperator> result)
    {
        foreach (CObject item in sequence)
        {
            if (item is COperator op)
                result.Add(op);
            else if (item is CSequence inner)
                Collect(inner, result);
        }
    }
}
