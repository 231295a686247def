namespace PDFDrawing;

using PdfSharp.Drawing;
using DomainData.DrawingEntity;

/// <summary>
/// Maps world coordinates (project-wide coordinate space) to PDF page points.
/// Each page gets its own transform computed from the page object bounds.
/// </summary>
internal sealed class WorldToPageTransform
{
    /// <summary>
    /// 72 points per inch divided by 25.4 mm per inch.
    /// </summary>
    private const double MmToPoints = 72.0 / 25.4; // = 2.8346...

    private readonly double _scale;
    private readonly double _offsetX;
    private readonly double _offsetY;
    private readonly double _printableW;
    private readonly double _printableH;

    // Fits the world bounds into the printable area of the page
    internal WorldToPageTransform(BoundingBox worldBounds, PageSetup pageSetup)
    {
        // Resolve page dimensions in points
        var (pageWidthPt, pageHeightPt) = GetPageDimensionsPoints(pageSetup);

        double marginPt = pageSetup.MarginMm * MmToPoints;

        _printableW = pageWidthPt - 2 * marginPt;
        _printableH = pageHeightPt - 2 * marginPt;

        double worldW = worldBounds.IsValid ? worldBounds.Width : 0;
        double worldH = worldBounds.IsValid ? worldBounds.Length : 0;

        // Empty or invalid bounds use 1 pt per world unit, with the world origin at the bottom-left
        // margin corner.
        if (worldW <= 0 || worldH <= 0)
        {
            _scale = 1.0;
            _offsetX = marginPt;
            _offsetY = pageHeightPt - marginPt;
            return;
        }

        // Scale uniformly — fit whole world rect into printable area
        double scaleX = _printableW / worldW;
        double scaleY = _printableH / worldH;
        // The smaller factor keeps the aspect ratio. Example: printable 500×700 pt and world
        // 100×200 give 5 and 3.5, so 3.5 is used.
        _scale = Math.Min(scaleX, scaleY);

        // Center the drawing within the printable area
        double scaledW = worldW * _scale;
        double scaledH = worldH * _scale;
        double centerOffX = (_printableW - scaledW) / 2;
        double centerOffY = (_printableH - scaledH) / 2;

        _offsetX = marginPt + centerOffX - worldBounds.Min.X * _scale;
        // This folds in the Y flip: world Min.Y lands on the bottom edge of the centred drawing.
        _offsetY = pageHeightPt - marginPt - centerOffY + worldBounds.Min.Y * _scale;
    }

    /// <summary>
    /// Transforms a world-space 2D point to a page-space point (top-left origin,
    /// page Y grows downward while world Y grows upward).
    /// </summary>
    internal XPoint Transform(double worldX, double worldY)
    {
        double x = worldX * _scale + _offsetX;
        double y = _offsetY - worldY * _scale;
        return new XPoint(x, y);
    }

    internal double WorldUnitsToPoints(double worldLength)
        => worldLength * _scale;

    private static (double Width, double Height) GetPageDimensionsPoints(PageSetup setup)
    {
        // Page size dimensions in points, swapped to match the orientation
        var size = PdfSharp.PageSizeConverter.ToSize(setup.PageSize);
        double w = size.Width;
        double h = size.Height;

        // The sides are swapped only when the size's proportions disagree with the requested
        // orientation.
        if (setup.Orientation == PdfSharp.PageOrientation.Landscape && w < h)
            return (h, w);
        if (setup.Orientation == PdfSharp.PageOrientation.Portrait && w > h)
            return (h, w);

        return (w, h);
    }
}
