using Autodesk.Revit.DB;
using System.Collections.Generic;
using Turbolift.WarpClasses;

namespace VelreBex.ExtensionMethods;

/// <summary>Conversions from the bridge's types to the host's, and the view look-ups as document extensions.</summary>
public static class RevitExtensions
{
    public static XYZ ToXYZ(this WarpXYZ point) => new(point.X, point.Y, point.Z);

    public static Dictionary<string, List<View>> GetView3DGroups(this Document doc) => Revit.Utils.GetView3DGroups(doc);

    public static Dictionary<string, List<View>> GetView2DGroups(this Document doc) => Revit.Utils.GetView2DGroups(doc);

    public static View GetView3D(this Document doc) => Revit.Utils.GetView3D(doc);
}
