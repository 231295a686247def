using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Visual;

namespace Revit.Utilities.Revit;

/// <summary>
/// View and document helpers of the project page: the active view, the ordered phases, whether a
/// 3D view is the user's own, and the dollhouse cut-away (ceilings and roofs over the section box
/// hidden so the rooms can be seen from above).
/// </summary>
public static class ViewExtensions
{
    /// <summary>The document's active view, null when none.</summary>
    public static View? GetActiveView(this Document document) => document?.ActiveView;

    /// <summary>The document's phases in their project order.</summary>
    public static IReadOnlyList<Phase> GetOrderedPhases(this PhaseArray phases) =>
        phases == null ? Array.Empty<Phase>() : phases.Cast<Phase>().ToList();

    /// <summary>True for a 3D view that is the user's own (not a template, not a view Visual made or flagged).</summary>
    public static bool IsUserVisualView(this View3D view, Document document) =>
        view is { IsTemplate: false } && VisualLightingViewHelper.ClassifyView(view) == VisualLightingViewKind.RevitSource;

    /// <summary>
    /// Shows again the elements the dollhouse hid before (<paramref name="previouslyHidden"/>); when
    /// <paramref name="enable"/> is set and a section box is given, hides the ceilings and roofs over
    /// the box's plan area and returns their ids (otherwise an empty list). Runs in a transaction.
    /// </summary>
    public static IReadOnlyList<ElementId> ApplyDollhouseMode(
        this View view,
        Document document,
        bool enable,
        BoundingBoxXYZ? sectionBox,
        IReadOnlyList<ElementId>? previouslyHidden,
        ILogger? logger)
    {
        if (view == null || document == null)
            return Array.Empty<ElementId>();

        var toShow = (previouslyHidden ?? Array.Empty<ElementId>())
            .Where(id => document.GetElement(id) is { } e && e.IsHidden(view))
            .ToList();
        if (toShow.Count > 0)
            view.UnhideElements(toShow);

        if (!enable || sectionBox == null)
        {
            logger?.LogDebug("[Dollhouse] cleared: shown={Shown}", toShow.Count);
            return Array.Empty<ElementId>();
        }

        var transform = sectionBox.Transform ?? Transform.Identity;
        var min = transform.OfPoint(sectionBox.Min);
        var max = transform.OfPoint(sectionBox.Max);
        double minX = Math.Min(min.X, max.X), maxX = Math.Max(min.X, max.X);
        double minY = Math.Min(min.Y, max.Y), maxY = Math.Max(min.Y, max.Y);

        var toHide = new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .Where(e => e is Ceiling || e is RoofBase)
            .Where(e =>
            {
                var box = e.get_BoundingBox(null);
                return box != null && !e.IsHidden(view)
                    && box.Max.X >= minX && box.Min.X <= maxX
                    && box.Max.Y >= minY && box.Min.Y <= maxY;
            })
            .Select(e => e.Id)
            .ToList();
        if (toHide.Count > 0)
            view.HideElements(toHide);
        logger?.LogDebug("[Dollhouse] applied: shown={Shown} hidden={Hidden}", toShow.Count, toHide.Count);
        return toHide;
    }
}
