using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VelreBex.Revit;

/// <summary>
/// Model look-ups the exporter and importer share: the views an export covers, grouped as the
/// designer lists them, the categories it leaves out, and the lighting fixtures of the active model.
/// </summary>
public static class Utils
{
    /// <summary>
    /// Categories whose elements are not exported as model elements: annotations and view objects,
    /// links (converted as linked documents) and spatial elements (converted on their own).
    /// </summary>
    public static readonly ICollection<BuiltInCategory> ExcludedCategories = new List<BuiltInCategory>
    {
        BuiltInCategory.OST_Views,
        BuiltInCategory.OST_Grids,
        BuiltInCategory.OST_Levels,
        BuiltInCategory.OST_ElevationMarks,
        BuiltInCategory.OST_Lines,
        BuiltInCategory.OST_RvtLinks,
        BuiltInCategory.OST_PointClouds,
        BuiltInCategory.OST_Rooms,
        BuiltInCategory.OST_MEPSpaces,
    };

    /// <summary>The document's 3D views that are not templates, under one group.</summary>
    public static Dictionary<string, List<View>> GetView3DGroups(Document doc) =>
        new()
        {
            ["3D Views"] = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate).Cast<View>().ToList(),
        };

    /// <summary>The document's floor and ceiling plans that are not templates, grouped by kind.</summary>
    public static Dictionary<string, List<View>> GetView2DGroups(Document doc)
    {
        var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => !v.IsTemplate).ToList();
        var groups = new Dictionary<string, List<View>>();
        var floor = plans.Where(v => v.ViewType == ViewType.FloorPlan).Cast<View>().ToList();
        var ceiling = plans.Where(v => v.ViewType == ViewType.CeilingPlan).Cast<View>().ToList();
        if (floor.Count > 0) groups["Floor Plans"] = floor;
        if (ceiling.Count > 0) groups["Ceiling Plans"] = ceiling;
        return groups;
    }

    /// <summary>The 3D view an export starts from: the active view when it is 3D, else the default "{3D}", else the first.</summary>
    public static View GetView3D(Document doc)
    {
        if (doc.ActiveView is View3D { IsTemplate: false } active) return active;
        var views = GetView3DGroups(doc).SelectMany(g => g.Value).ToList();
        return views.FirstOrDefault(v => v.Name == "{3D}") ?? views.FirstOrDefault();
    }

    /// <summary>The lighting fixture instances of the active document.</summary>
    public static IEnumerable<FamilyInstance> GetLightingFixtureInstances() =>
        new FilteredElementCollector(Context.ActiveDocument)
            .OfCategory(BuiltInCategory.OST_LightingFixtures)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>();

    /// <summary>A colour written as "#RRGGBB" or "R,G,B"; black when the text is neither.</summary>
    public static Color ColorFromString(string text)
    {
        text = text?.Trim() ?? "";
        if (text.StartsWith("#") && text.Length == 7
            && int.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        var parts = text.Split(',', ';', ' ').Where(p => p.Length > 0).ToArray();
        if (parts.Length == 3 && parts.All(p => byte.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            return new Color(byte.Parse(parts[0], CultureInfo.InvariantCulture), byte.Parse(parts[1], CultureInfo.InvariantCulture), byte.Parse(parts[2], CultureInfo.InvariantCulture));
        return new Color(0, 0, 0);
    }
}
