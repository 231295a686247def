using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;
using Warp.Import;

namespace UI.VisualLighting.Services;

/// <summary>Draws or clears the calculation results of a design in one view.</summary>
public static class AnalysisDisplayService
{
    /// <summary>
    /// Hidden results are cleared from <paramref name="view" />; otherwise the scenes given (or the design's default
    /// scene) are drawn in the heat map or the points mode, through <see cref="Importer.EnsureCalculationDisplay" />.
    /// <paramref name="isRevitVisible" /> is the scene state's "Revit luminaires stay visible".
    /// </summary>
    public static void RenderDisplayMode(
        View view,
        WarpDesignerDocument designerDoc,
        WarpSceneDefinition? sceneDef,
        IEnumerable<Guid>? selectedSceneIds,
        bool isHidden,
        bool? isHeatMap,
        bool isRevitVisible)
    {
        if (view == null)
            return;
        if (isHidden)
        {
            Importer.ClearAnalysisResults(view);
            return;
        }

        var state = selectedSceneIds == null && sceneDef == null
            ? null
            : new ViewSceneState(designerDoc, sceneDef, selectedSceneIds?.ToList() ?? new List<Guid>(), isRevitVisible);
        Importer.EnsureCalculationDisplay(view, view.Document, designerDoc, state, isHeatMap == true ? "Heat Map" : "Points");
    }
}
