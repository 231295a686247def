using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Services;

/// <summary>The zoom rectangle of an open view, taken before a visibility change and put back after it.</summary>
public sealed class RevitViewPosition
{
    private readonly IList<XYZ> _corners;

    public RevitViewPosition(UIView view) { _corners = view.GetZoomCorners().ToList(); }

    public void RestoreTo(UIView view)
    {
        if (_corners.Count >= 2)
            view.ZoomAndCenterRectangle(_corners[0], _corners[1]);
    }
}
