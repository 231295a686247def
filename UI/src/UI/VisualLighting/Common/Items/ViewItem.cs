using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;

namespace UI.VisualLighting.Common.Items
{
    /// <summary>
    /// One row of a view drop-down: a view by name and id, or a separator row (kind Separator).
    /// </summary>
    public sealed class ViewItem
    {
        public ViewItem(string name, long elementId, ViewItemKind kind = ViewItemKind.RevitSource)
        {
            Name = name;
            ElementId = elementId;
            Kind = kind;
        }

        public string Name { get; }
        public long ElementId { get; }
        public ViewItemKind Kind { get; }
        public bool IsSeparator => Kind == ViewItemKind.Separator;

        /// <summary>
        /// The views a session may start from (no templates, no plugin-owned working views),
        /// sorted by name.
        /// </summary>
        public static List<ViewItem> BuildSelectableList(IEnumerable<View3D> views) =>
            views.Where(v => v != null && !v.IsTemplate &&
                             VisualLightingViewHelper.ClassifyView(v).IsSelectableSessionStart())
                 .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                 .Select(v => new ViewItem(v.Name, v.Id.GetRevitIdValue()))
                 .ToList();
    }
}
