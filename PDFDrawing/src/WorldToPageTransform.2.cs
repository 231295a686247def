using System;
using DomainData.DrawingEntity;
using PdfSharp;
using PdfSharp.Drawing;

namespace PDFDrawing
{
    /// <summary>
    /// Maps world (model-space) coordinates to PDF page coordinates.
    ///
    /// Coordinate convention: Y-up world → PDFsharp Y-down page.
    /// The transform:
    ///   1. Scales world coords uniformly to fit the printable area.
    ///   2. Flips Y from Y-up to Y-down at the point of writing to PDFsharp.
    ///
    /// The drawing is centered within the printable area:
    ///   - X is centered horizontally (left and right page margins are equal).
    ///   - Y is centered vertically (top and bottom page margins are equal).
    /// </summary>
    internal sealed class WorldToPageTransform
    {
        private const double MmToPoints = 2.834645669291339;

        private readonly double _scale;
        private readonly double _offsetX;
        private readonly double _offsetY;

        private readonly double _printableW;
        private readonly double _printableH;

        internal WorldToPageTransform(BoundingBox worldBounds, PageSetup pageSetup)
        {
            // --- Printable area in points (page dimensions minus margins on all four sides) ---
            var (pageW, pageH) = GetPageDimensionsPoints(pageSetup);
            var marginPt = pageSetup.MarginMm * MmToPoints;

            _printableW = pageW - 2.0 * marginPt;
            _printableH = pageH - 2.0 * marginPt;

            // --- World dimensions ---
            var worldW = worldBounds.IsValid ? worldBounds.Width : 0.0;
            var worldH = worldBounds.IsValid ? worldBounds.Length : 0.0;

            // An invalid or zero-area box skips fitting. World units then map 1:1 to points, and
            // world 0,0 maps to the bottom-left margin corner, so pageY = pageH − margin − worldY.
            if (worldW <= 0 || worldH <= 0)
            {
                _scale = 1.0;
                _offsetX = marginPt;
                _offsetY = pageH - marginPt;
                return;
            }

            // --- Scale to fit ---
            var scaleX = _printableW / worldW;
            var scaleY = _printableH / worldH;
            // The smaller ratio lets both axes fit. For example, with a 500×800 pt printable area
            // and a 100×50 world, the ratios are 5 and 16, so the scale is 5.
            _scale = Math.Min(scaleX, scaleY);

            // --- Center the drawing within the printable area ---
            var drawingW = worldW * _scale;
            var drawingH = worldH * _scale;

            var centeredPrintableX = (_printableW - drawingW) / 2.0;
            // Continuing the example, the drawing is 500×250 pt, leaving 0 pt of slack in X and
            // 275 pt above and below in Y.
            var centeredPrintableY = (_printableH - drawingH) / 2.0;

            // This shifts world Min.X to the left edge of the centred drawing.
            _offsetX = marginPt + centeredPrintableX - (worldBounds.Min.X * _scale);
            // This is the page Y of the bottom edge of the centred drawing. Transform subtracts
            // world Y from it, so world Min.Y lands on that edge and larger Y values move up the
            // page.
            _offsetY = pageH - marginPt - centeredPrintableY + (worldBounds.Min.Y * _scale);
        }

        /// <summary>Converts world X/Y to page Point suitable for PDFsharp (Y-down).</summary>
        internal XPoint Transform(double worldX, double worldY)
        {
            var pageX = (worldX * _scale) + _offsetX;
            // PDFsharp Y is down; world Y is up. Flip: pdfY = pageOriginY - worldY * scale
            var pageY = _offsetY - (worldY * _scale);
            return new XPoint(pageX, pageY);
        }

        /// <summary>Converts a world length (e.g. a pen width) to points.</summary>
        internal double WorldUnitsToPoints(double worldLength)
        {
            return worldLength * _scale;
        }

        private static (double W, double H) GetPageDimensionsPoints(PageSetup setup)
        {
            var portraitSize = PageSizeConverter.ToSize(setup.PageSize);
            var baseW = portraitSize.Width;
            var baseH = portraitSize.Height;

            // The dimensions are swapped only when they disagree with the requested orientation.
            // This makes the result correct whichever way the size converter reports them.
            if (setup.Orientation == PageOrientation.Landscape && baseW < baseH)
            {
                return (baseH, baseW);
            }

            if (setup.Orientation == PageOrientation.Portrait && baseW > baseH)
            {
                return (baseH, baseW);
            }

            return (baseW, baseH);
        }
    }
}
