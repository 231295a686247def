using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;

namespace Revit.Utilities.Warp.Storage;

public static partial class DocumentStorage
{
    /// <summary>The results' order stored in the document; the add-in stores none, so empty (it is rebuilt on import).</summary>
    public static IReadOnlyList<AnalysisResultLifecycleEntry> LoadAnalysisResultLifecycle(Document document) =>
        Array.Empty<AnalysisResultLifecycleEntry>();

    /// <summary>
    /// The results' order after an import: the entries kept, then the design's calculation grids not yet listed, in
    /// the design's order.
    /// </summary>
    public static IReadOnlyList<AnalysisResultLifecycleEntry> BuildAnalysisResultLifecycleForImport(
        IReadOnlyList<AnalysisResultLifecycleEntry> existing, WarpDesignerDocument designerDoc, string? sessionKey,
        DateTime appliedAtUtc, DateTime? savedAtUtc)
    {
        var entries = (existing ?? Array.Empty<AnalysisResultLifecycleEntry>()).ToList();
        var known = entries.Select(e => e.CalcGridGuid).ToHashSet();
        foreach (var grid in designerDoc?.CalcGrids ?? new List<WarpCalcGrid>())
        {
            if (known.Add(grid.Guid))
                entries.Add(new AnalysisResultLifecycleEntry(grid.Guid, entries.Count));
        }
        return entries;
    }
}
