// Stand-in for the host's point-cloud types and per-view point-cloud overrides (the in-memory CAD host).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The type of a point-cloud instance.</summary>
    public class PointCloudType : ElementType { }

    /// <summary>How a view shows a point cloud of the given type.</summary>
    public sealed class PointCloudOverride
    {
        public PointCloudOverride(PointCloudType type, bool visible)
        {
            Type = type;
            Visible = visible;
        }

        public PointCloudType Type { get; }
        public bool Visible { get; }
    }

    /// <summary>The overrides a view keeps per point-cloud instance.</summary>
    public static class PointCloudOverrideExtensions
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<View, Dictionary<ElementId, List<PointCloudOverride>>> Overrides = new();

        public static void SetPointCloudOverrides(this View view, ElementId instanceId, IEnumerable<PointCloudOverride> overrides, bool applyToProxies)
        {
            view.Document?.CheckModifiable();
            Overrides.GetOrCreateValue(view)[instanceId] = overrides.ToList();
        }

        public static IReadOnlyList<PointCloudOverride> GetPointCloudOverrides(this View view, ElementId instanceId) =>
            Overrides.TryGetValue(view, out var map) && map.TryGetValue(instanceId, out var list) ? list : new List<PointCloudOverride>();
    }
}
