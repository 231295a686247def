using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Turbolift.WarpClasses;
using VelreBex.ExtensionMethods;
using VelreBex.Revit;

namespace VelreBex.Import;

/// <summary>
/// The scene side of the legacy importer: its logger, the per-definition luminaire filters a scene
/// switches, and the calculation grids a scene shows in a view.
/// </summary>
public static partial class Importer
{
    private static ILogger? _logger;

    public static void SetLogger(ILogger? logger) => _logger = logger;

    /// <summary>Characters the host does not accept in family and type names are replaced by '_'.</summary>
    public static string CleanRevitName(string name) =>
        string.IsNullOrEmpty(name) ? name : Regex.Replace(name, @"[\\:{}\[\]|;<>?`~]", "_");

    /// <summary>A reference plane through origin with the given normal, in a family document.</summary>
    private static ReferencePlane CreateReferencePlane(Document familyDoc, XYZ origin, XYZ normal)
    {
        // Any direction perpendicular to the normal spans the plane with it.
        var axis = Math.Abs(normal.Normalize().DotProduct(XYZ.BasisZ)) > 0.9 ? XYZ.BasisX : XYZ.BasisZ;
        var inPlane = normal.CrossProduct(axis).Normalize();
        return familyDoc.AddElement(new ReferencePlane { BubbleEnd = origin, FreeEnd = origin + inPlane, Normal = normal.Normalize() });
    }

    /// <summary>The shared parameter that flags the fixtures of one luminaire definition.</summary>
    private static string LuminaireDefinitionParameterName(WarpLuminaireDefinition definition) => "Visual Luminaire " + definition.Label;

    /// <summary>
    /// One view filter per luminaire definition of the designer document, keyed by the definition's
    /// Guid: the filter named by the definition's label (the one the import makes and shows scenes
    /// with), made where missing; a definition whose flag parameter does not exist in the model maps to null.
    /// </summary>
    public static Dictionary<Guid, ParameterFilterElement?> CreateLuminaireDefinitionsFilters(WarpDesignerDocument designerDoc)
    {
        var filters = new Dictionary<Guid, ParameterFilterElement?>();
        foreach (var definition in designerDoc.LuminaireDefinitions)
            filters[definition.Guid] = CreateLuminaireFilter(definition.Label, LuminaireDefinitionParameterName(definition));
        return filters;
    }

    /// <summary>
    /// Shows the fixtures of the definitions the scene includes and hides the others, in one
    /// transaction. The last argument shows every definition regardless of the scene.
    /// </summary>
    public static void ViewSetIndividualFilter(View view, Dictionary<Guid, ParameterFilterElement?> filters, WarpSceneDefinition scene, WarpDesignerDocument designerDoc, bool showAll)
    {
        using var transaction = new Transaction(view.Document, "Set Visual Luminaire Filters");
        transaction.Start();
        foreach (var definition in designerDoc.LuminaireDefinitions)
        {
            if (!filters.TryGetValue(definition.Guid, out var filter) || filter is null) continue;
            ViewSetRevitFilterCore(view, filter, showAll || scene.InScene(definition.Guid));
        }
        transaction.Commit();
    }

    /// <summary>Applies one filter to the view with the given visibility, in its own transaction.</summary>
    public static void ViewSetRevitFilter(View view, ParameterFilterElement? filter, bool visibility)
    {
        if (filter is null) return;
        using var transaction = new Transaction(view.Document, "Set Revit Luminaire Filter");
        transaction.Start();
        ViewSetRevitFilterCore(view, filter, visibility);
        transaction.Commit();
    }

    /// <summary>Removes every analysis result shown in the view.</summary>
    public static void ClearAnalysisResults(View? view)
    {
        if (view is null) return;
        using var transaction = new Transaction(view.Document, "Clear Analysis Results");
        transaction.Start();
        SpatialFieldManager.GetSpatialFieldManager(view)?.Clear();
        transaction.Commit();
    }

    /// <summary>
    /// Shows in the view the calculation grids the scene includes: one result per grid, its
    /// included points with the values calculated for the scene (-1 where none).
    /// </summary>
    public static void ViewImportCalcGrids(View view, WarpDesignerDocument designerDoc, WarpSceneDefinition scene)
    {
        using var transaction = new Transaction(view.Document, "Import Visual Calculation Grids");
        transaction.Start();
        try
        {
            var sfm = SpatialFieldManager.GetSpatialFieldManager(view) ?? SpatialFieldManager.CreateSpatialFieldManager(view, 1);
            sfm.Clear();
            sfm.LegendShowConfigurationName = false;
            sfm.LegendShowDescription = false;

            var names = new HashSet<string>();
            foreach (var calcGrid in designerDoc.CalcGrids)
            {
                if (!scene.IncludedCalcAreas.Contains(calcGrid.Guid)) continue;
                var valueDescription = calcGrid.ValueDescriptions.FirstOrDefault(vd => vd.Type == scene.DisplayValues);
                var name = $"{calcGrid.Label} - {valueDescription?.Name ?? scene.DisplayValues.ToString()}";
                // Grids with the same label would give the same result name; the first one is kept.
                if (!names.Add(name)) continue;

                var points = calcGrid.CalcPoints.Where(p => p.Included && p.Location is not null).ToList();
                if (points.Count == 0) continue;

                var resultIndex = sfm.RegisterResult(new AnalysisResultSchema(name, valueDescription?.Description ?? string.Empty));
                var values = points.Select(p => new ValueAtPoint(new List<double>
                {
                    p.Value.TryGetValue(scene.Id.ToString(), out float v) ? v : -1.0,
                })).ToList();
                var primitive = sfm.AddSpatialFieldPrimitive();
                sfm.UpdateSpatialFieldPrimitive(primitive, new FieldDomainPointsByXYZ(points.Select(p => p.Location.ToXYZ()).ToList()), new FieldValues(values), resultIndex);
            }
            transaction.Commit();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Calculation grids not shown. Transaction rollback");
            transaction.RollBack();
        }
    }
}
