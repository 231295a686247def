/*
 * Holds the page size, orientation and margin for an export, defaulting to A4 portrait with 10 mm
 * margins.
 */
using PdfSharp;

namespace PDFDrawing;

public record PageSetup
{
    public PageSize PageSize { get; init; } = PageSize.A4;
    public PageOrientation Orientation { get; init; } = PageOrientation.Portrait;
    public double MarginMm { get; init; } = 10.0;
}
