using DomainData.DrawingEntity;
using PdfSharp.Drawing;

namespace PDFDrawing
{
    /// <summary>
    /// Renders a single DomainData entity onto a PDFsharp <see cref="XGraphics"/> surface.
    /// Each concrete renderer handles exactly one entity type.
    /// </summary>
    internal interface IEntityRenderer
    {
        /// <summary>Returns <c>true</c> when this renderer knows how to render <paramref name="entity"/>.</summary>
        bool CanRender(BaseDrawingEntity entity);

        /// <summary>Renders <paramref name="entity"/> into <paramref name="gfx"/> using <paramref name="transform"/>.</summary>
        void Render(BaseDrawingEntity entity, XGraphics gfx, WorldToPageTransform transform);
    }
}
