/*
 * Turns an array of drawing entities into a one-page PDF document. Export sizes the page from
 * PageSetup and merges the bounding boxes of visible entities that some renderer accepts. It
 * builds one world-to-page transform from those bounds, then hands each visible entity to the
 * first renderer whose CanRender accepts it. Entities no renderer accepts are skipped. An empty
 * array yields a single blank page.
 */
using System.Linq;
using DomainData.DrawingEntity;
using PdfSharp.Pdf;
using PdfSharp;
using BaseDrawingEntity = DomainData.DrawingEntity.BaseDrawingEntity;

namespace PDFDrawing;

public sealed class PdfDrawingExporter
{
    public PdfDrawingExporter()
    {
        _renderers = DefaultRenderers;
    }

    /// <summary>
    /// Replaces the default renderer of exactly the same runtime type and reuses the other
    /// defaults.
    /// </summary>
    internal PdfDrawingExporter(IEntityRenderer overrideRenderer)
    {
        _renderers = DefaultRenderers
            .Select(r => r.GetType() == overrideRenderer.GetType() ? overrideRenderer : r)
            .ToArray();
    }

    public PdfDocument Export(BaseDrawingEntity[] entities, PageSetup pageSetup)
    {
        PdfFonts.EnsureResolver();
        var document = new PdfDocument();
        PdfPage page = document.AddPage();
        page.Size = pageSetup.PageSize;
        page.Orientation = pageSetup.Orientation;

        if (entities.Length == 0) return document;

        BoundingBox bounds = new();
        foreach (BaseDrawingEntity entity in entities)
            if (CanRender(entity) && entity.IsVisible)
                bounds.Add(entity.BoundingBox());

        var transform = new WorldToPageTransform(bounds, pageSetup);
        using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);

        foreach (BaseDrawingEntity entity in entities)
        {
            if (!entity.IsVisible) continue;
            FindRenderer(entity)?.Render(entity, gfx, transform);
        }

        return document;
    }

    private readonly IEntityRenderer[] _renderers;

    private bool CanRender(BaseDrawingEntity entity) =>
        _renderers.Any(r => r.CanRender(entity));

    private IEntityRenderer? FindRenderer(BaseDrawingEntity entity) =>
        _renderers.FirstOrDefault(r => r.CanRender(entity));

    /// <summary>
    /// Order matters, because the first match wins. Exporters built with the public constructor
    /// share these instances, so a setting changed on one, such as CalcGridRenderer's, affects them
    /// all.
    /// </summary>
    private static readonly IEntityRenderer[] DefaultRenderers =
    [
        new Polyline3Renderer(),
        new CalcGridRenderer(),
        new ProductInsertRenderer(),
    ];
}
