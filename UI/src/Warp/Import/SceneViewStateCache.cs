using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Turbolift.WarpClasses;

namespace Warp.Import;

/// <summary>
/// The scenes a view was last given by the importer: the designer document they came from, the
/// scene definition drawn (null for a mix of scenes), the selected scene ids and whether the Revit
/// luminaires stay visible.
/// </summary>
public sealed record ViewSceneState(
    WarpDesignerDocument DesignerDoc,
    WarpSceneDefinition SceneDef,
    IReadOnlyCollection<Guid> SelectedSceneIds,
    bool IsRevitVisible);

/// <summary>One view filter as a view had it before the importer touched it.</summary>
internal sealed record FilterBaseline(long Id, bool Visible);

/// <summary>
/// What a view looked like before scenes were applied: its filters, and which of them the
/// importer manages (added or switched by a scene).
/// </summary>
internal sealed record ViewSceneBaseline(IReadOnlyList<FilterBaseline> Filters, HashSet<long> ManagedFilters);

/// <summary>
/// Per document (keyed by <see cref="ProjectDocumentIdentity.GetKey"/>) and per view: the applied
/// scene state and the calculation display last drawn (see <see cref="ViewCacheEntry"/>).
/// </summary>
public static class SceneViewStateCache
{
    private static readonly Dictionary<string, Dictionary<long, ViewCacheEntry>> ByDocument =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool IsEmpty
    {
        get { lock (ByDocument) return ByDocument.Count == 0; }
    }

    public static ViewSceneState GetState(Document doc, long viewId)
    {
        if (doc is null) return null;
        lock (ByDocument)
            return ByDocument.TryGetValue(ProjectDocumentIdentity.GetKey(doc), out var views) &&
                   views.TryGetValue(viewId, out var entry) ? entry.Scene : null;
    }

    public static void SetState(Document doc, long viewId, ViewSceneState state) =>
        Update(ProjectDocumentIdentity.GetKey(doc), viewId, entry => entry with { Scene = state });

    internal static bool IsCalculationDisplayCurrent(string docKey, long viewId, CalculationDisplayKey key)
    {
        lock (ByDocument)
            return ByDocument.TryGetValue(docKey ?? string.Empty, out var views) &&
                   views.TryGetValue(viewId, out var entry) && Equals(entry.AppliedCalculationDisplay, key);
    }

    internal static void MarkCalculationDisplayApplied(string docKey, long viewId, CalculationDisplayKey key) =>
        Update(docKey, viewId, entry => entry with { AppliedCalculationDisplay = key });

    public static void ClearAppliedCalculationDisplay(string docKey, long viewId) =>
        Update(docKey, viewId, entry => entry with { AppliedCalculationDisplay = null });

    public static IReadOnlyCollection<long> GetViewsWithAppliedCalculationDisplay(string docKey)
    {
        lock (ByDocument)
            return ByDocument.TryGetValue(docKey ?? string.Empty, out var views)
                ? views.Where(pair => pair.Value.AppliedCalculationDisplay is not null).Select(pair => pair.Key).ToHashSet()
                : new HashSet<long>();
    }

    /// <summary>Drops the analysis-manager claim of every view whose claim names a changed element.</summary>
    public static void InvalidateAnalysisManagerOwnership(string docKey, IReadOnlySet<long> changedElementIds)
    {
        lock (ByDocument)
        {
            if (!ByDocument.TryGetValue(docKey ?? string.Empty, out var views)) return;
            foreach (var viewId in views.Keys.ToList())
                if (views[viewId].AnalysisManager is { } owner && changedElementIds.Contains(owner.Id))
                    Store(views, viewId, views[viewId] with { AnalysisManager = null });
        }
    }

    public static void ForgetView(string docKey, long viewId)
    {
        lock (ByDocument)
            if (ByDocument.TryGetValue(docKey ?? string.Empty, out var views) && views.Remove(viewId) && views.Count == 0)
                ByDocument.Remove(docKey);
    }

    public static void ClearStatesForDocument(Document doc)
    {
        if (doc is null) return;
        lock (ByDocument)
            ByDocument.Remove(ProjectDocumentIdentity.GetKey(doc));
    }

    /// <summary>Keeps the scene states; only the drawn calculation displays are forgotten.</summary>
    public static void ClearAppliedCalculationDisplaysForDocument(Document doc)
    {
        if (doc is null) return;
        var docKey = ProjectDocumentIdentity.GetKey(doc);
        foreach (var viewId in GetViewsWithAppliedCalculationDisplay(docKey))
            ClearAppliedCalculationDisplay(docKey, viewId);
    }

    private static void Update(string docKey, long viewId, Func<ViewCacheEntry, ViewCacheEntry> change)
    {
        if (string.IsNullOrEmpty(docKey)) return;
        lock (ByDocument)
        {
            if (!ByDocument.TryGetValue(docKey, out var views))
                ByDocument[docKey] = views = new Dictionary<long, ViewCacheEntry>();
            Store(views, viewId, change(views.TryGetValue(viewId, out var entry) ? entry : new ViewCacheEntry(null, null)));
            if (views.Count == 0) ByDocument.Remove(docKey);
        }
    }

    // An entry left all-null is dropped, so IsEmpty tells whether any view carries state.
    private static void Store(Dictionary<long, ViewCacheEntry> views, long viewId, ViewCacheEntry entry)
    {
        if (entry.IsEmpty) views.Remove(viewId);
        else views[viewId] = entry;
    }
}
