using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;

namespace PDFDrawing;

/// <summary>
/// PDFsharp's Core build finds no font by itself (on Linux, and on Windows unless told to use the
/// Windows fonts). Where the program sets no resolver, the failsafe resolver that ships inside the
/// PDFsharp package serves every family from the fonts it carries.
/// </summary>
internal static class PdfFonts
{
    internal static void EnsureResolver()
    {
        if (GlobalFontSettings.FontResolver == null && GlobalFontSettings.FallbackFontResolver == null)
            GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
    }
}
