using System.Runtime.CompilerServices;

namespace UI.VisualLighting.Services;

/// <summary>The active 3D view's section box the page last read, kept beside the project data cache.</summary>
public static class ProjectDataCacheSectionBoxExtensions
{
    private static readonly ConditionalWeakTable<ProjectDataCache, StrongBox<SectionBox3d?>> Boxes = new();

    extension(ProjectDataCache cache)
    {
        /// <summary>The section box last read from the active 3D view; null when none was read (or it was off).</summary>
        public SectionBox3d? ActiveViewSectionBox3d => Boxes.TryGetValue(cache, out var box) ? box.Value : null;
    }

    public static void SetActiveViewSectionBox3d(this ProjectDataCache cache, SectionBox3d? box) =>
        Boxes.GetOrCreateValue(cache).Value = box;
}
