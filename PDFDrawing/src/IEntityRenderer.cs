/*
 * Renderers report through CanRender which entities they handle; Render draws one through a page
 * transform.
 */
namespace PDFDrawing;

using PdfSharp.Drawing;
using DomainData.DrawingEntity;

// Entity renderer dispatch interface
internal interface IEntityRenderer
{
    bool CanRender(BaseDrawingEntity entity);
    void Render(BaseDrawingEntity entity, XGraphics gfx, WorldToPageTransform transform);
}
