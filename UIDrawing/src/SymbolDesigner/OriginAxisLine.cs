using System.Collections.Generic;
using DomainData.DrawingEntity;

namespace UIDrawing.SymbolDesigner;

/// <summary>Axis reference line drawn at the symbol origin.</summary>
internal sealed class OriginAxisLine : Polyline3
{
    /// <summary>
    /// Takes the same points, drawing id and colour as Polyline3 and adds nothing; the distinct
    /// type lets code pick out the origin axis line.
    /// </summary>
    public OriginAxisLine(IList<XYZ> points, System.Guid drawingId, System.Drawing.Color color)
        : base(points, drawingId, color) { }
}
