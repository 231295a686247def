using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using UI.VisualLighting.Core;

namespace UI.VisualLighting.Common.Items;

/// <summary>
/// The host views a panel's view selector lists (the selectable 3D views of the document, by name), and the one
/// selected in it.
/// </summary>
public sealed class ResolvedViews
{
    private ResolvedViews(List<ViewItem> items, long hint)
    {
        Items = items;
        SelectedView = items.FirstOrDefault(i => !i.IsSeparator && i.ElementId == hint);
    }

    public IReadOnlyList<ViewItem> Items { get; }

    /// <summary>The selected view (the hinted view when listed); null when none.</summary>
    public ViewItem? SelectedView { get; set; }

    /// <summary>The document's selectable 3D views; <paramref name="panelViewIdHint" /> is selected when listed.</summary>
    public static ResolvedViews FromDocument(Document doc, RevitVisualPanel panel, BasePoint.BasePointCoordinateInfo? viewCoordinateInfo, long panelViewIdHint) =>
        new(Read(doc), panelViewIdHint);

    /// <summary>
    /// The same, listed for the page's levels (name and crop): the views are the document's; the levels only tell
    /// the selector which storeys the page shows.
    /// </summary>
    public static ResolvedViews FromDocumentWithParallelViews(Document doc, IReadOnlyList<(string LevelName, XYZ MinCrop, XYZ MaxCrop)> levels,
        RevitVisualPanel panel, BasePoint.BasePointCoordinateInfo? viewCoordinateInfo, long panelViewIdHint) =>
        new(Read(doc), panelViewIdHint);

    private static List<ViewItem> Read(Document doc) =>
        doc == null
            ? new List<ViewItem>()
            : ViewItem.BuildSelectableList(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>());
}
