using Autodesk.Revit.DB;

using Microsoft.Extensions.Logging;

using Revit.Utilities.Revit;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Turbolift.WarpClasses;

using VisualRevitAddin.Core.Visual;

namespace Warp.Import;

/// <summary>
/// Persisted-element recall for the calculation planes. Kept separate from the placement
/// method's scene-view cache flow.
/// </summary>
internal static class AnalysisDisplayElementCache
{
    /// <summary>
    /// Shared by every document. Until SetLogger runs, failed reads in Recall leave no log entry.
    /// </summary>
    private static ILogger? logger;

    public static void SetLogger(ILogger cacheLogger) => logger = cacheLogger;

    // Keyed by ProjectDocumentIdentity.GetKey, the shared document identity, rather than
    // Document.GetHashCode, which is not stable across the proxies one document is reached through.
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, long>> CachesByDocument =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null document or a blank identity key is ignored. Otherwise the whole cache for that
    /// document is dropped.
    /// </summary>
    public static void Clear(Document doc)
    {
        if (doc is null)
        {
            return;
        }
        var key = ProjectDocumentIdentity.GetKey(doc);
        if (!string.IsNullOrWhiteSpace(key))
        {
            CachesByDocument.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Returns the cached element only while the id still resolves to a T that stillMatches
    /// accepts. Any other outcome, including a lookup that throws, forgets the entry and returns
    /// null so the caller places a new one.
    /// </summary>
    public static T? Recall<T>(Document doc, string cacheKey, Func<T, bool> stillMatches) where T : Element
    {
        // This lookup creates an empty cache for a document seen for the first time.
        if (doc is null || !CacheFor(doc).TryGetValue(cacheKey, out var storedId))
        {
            return null;
        }

        var elementId = RevitIdHelper.FromLong(storedId);
        try
        {
            if (doc.GetElement(elementId) is T element && stillMatches(element))
            {
                return element;
            }
        }
        catch (Exception ex)
        {
            // The cached id is stale (element deleted, document switched, or re-bound). Drop
            // it and let the caller re-place, but log it so a systematic lookup failure is
            // visible rather than only surfacing as silent re-placement.
            logger?.LogDebug(ex, "Cached display element {ElementId} could not be read", storedId);
        }

        Forget(doc, cacheKey, storedId);
        return null;
    }

    /// <summary>
    /// Removes a cached id only while it still names the element read through it. Concurrent
    /// callers can overwrite the id for one plane; their old stale reads then do not evict
    /// a fresh replacement. The stored value is compared alongside the key in
    /// <see cref="ConcurrentDictionary{TKey, TValue}"/>'s pair-based removal contract.
    /// </summary>
    private static void Forget(Document doc, string cacheKey, long staleElementId) =>
        CacheFor(doc).TryRemove(new KeyValuePair<string, long>(cacheKey, staleElementId));

    /// <summary>
    /// The last write for a key wins. A null document or element stores nothing, and the element is
    /// returned either way.
    /// </summary>
    public static T Remember<T>(Document doc, string cacheKey, T element) where T : Element
    {
        if (doc is not null && element is not null)
        {
            CacheFor(doc)[cacheKey] = RevitIdHelper.GetRevitIdValue(element.Id);
        }

        return element;
    }

    /// <summary>
    /// Document keys compare ignoring case, and plane cache keys compare case-sensitively.
    /// </summary>
    private static ConcurrentDictionary<string, long> CacheFor(Document doc) =>
        CachesByDocument.GetOrAdd(
            ProjectDocumentIdentity.GetKey(doc),
            _ => new ConcurrentDictionary<string, long>(StringComparer.Ordinal));
}

/// <summary>
/// Fingerprint for a calculation-plane display context: the selected scene ids, the
/// display mode, whether the heat maps are filtered to the current view bounds,
/// the view-bounds signature, and the visual-data version.
/// </summary>
internal sealed record CalculationDisplayKey(
    string SceneIds,
    string DisplayMode,
    bool FilterToViewBounds,
    string ViewBoundsSignature,
    long VisualDataVersion)
{
    public static CalculationDisplayKey Create(
        IEnumerable<Guid> visibilitySceneIds,
        string displayMode,
        bool filterToViewBounds,
        string viewBoundsSignature,
        long visualDataVersion)
    {
        // A null mode or signature becomes empty, so null and empty inputs give equal keys.
        return new(
            FormatSceneIds(visibilitySceneIds),
            displayMode ?? string.Empty,
            filterToViewBounds,
            viewBoundsSignature ?? string.Empty,
            visualDataVersion);
    }

    /// <summary>
    /// Formats the scene ids independently of the caller's input order.
    /// </summary>
    private static string FormatSceneIds(IEnumerable<Guid>? visibilitySceneIds)
        => visibilitySceneIds is null
            ? string.Empty
            : string.Join(",", visibilitySceneIds
                .Select(sceneId => sceneId.ToString("N")).OrderBy(sceneId => sceneId, StringComparer.Ordinal));
}

/// <summary>
/// One resolved calculation-plane display request: the target view, the scene/display
/// inputs, and its <see cref="CalculationDisplayKey"/> together with whether that context
/// is already current.
/// </summary>
internal sealed class CalculationDisplayPlan
{
    private readonly WarpSceneDefinition? sceneDef;
    private readonly IReadOnlyList<Guid>? sceneIds;
    private readonly AnalysisDisplayMode mode;
    private readonly bool filterToViewBounds;

    private CalculationDisplayPlan(
        View view,
        CalculationDisplayKey? key,
        bool isCurrent,
        WarpSceneDefinition? sceneDef,
        IReadOnlyList<Guid>? sceneIds,
        AnalysisDisplayMode mode,
        bool filterToViewBounds)
    {
        View = view;
        Key = key;
        IsCurrent = isCurrent;
        this.sceneDef = sceneDef;
        this.sceneIds = sceneIds;
        this.mode = mode;
        this.filterToViewBounds = filterToViewBounds;
    }

    public View View { get; }

    public CalculationDisplayKey? Key { get; }

    public bool IsCurrent { get; }

    public static CalculationDisplayPlan Create(
        View view,
        Document doc,
        WarpSceneDefinition sceneDef,
        IReadOnlyList<Guid>? sceneIds,
        string? displayMode,
        bool filterToViewBounds)
    {
        // A view that keeps its native display gets no key and counts as current, and Render
        // leaves it untouched.
        var nativeDisplay = Importer.PreservesNativeCalculationDisplay(view);
        // Without scene ids there is no key, so a non-native plan without them is never current.
        var key = nativeDisplay || sceneIds is null
            ? null
            : Importer.BuildCalculationDisplayKey(
                view, doc, sceneIds.ToHashSet(), displayMode, filterToViewBounds);
        // Whether the display is current is tracked per document identity and view id.
        var isCurrent = nativeDisplay || (key is not null
            && SceneViewStateCache.IsCalculationDisplayCurrent(
                ProjectDocumentIdentity.GetKey(doc),
                RevitIdHelper.GetRevitIdValue(view.Id),
                key));
        return new CalculationDisplayPlan(
            view, key, isCurrent, sceneDef, sceneIds, AnalysisDisplayMode.From(displayMode), filterToViewBounds);
    }

    /// <summary>
    /// Builds and shows the plane, or clears it when the mode says hide.
    /// </summary>
    public void Render(WarpDesignerDocument? designerDoc)
    {
        if (Importer.PreservesNativeCalculationDisplay(View))
        {
            return;
        }
        // A missing designer document clears the view's results instead of drawing.
        if (mode.Hide || designerDoc is null)
        {
            Importer.ClearAnalysisResultsInternal(View);
        }
        else
        {
            Importer.ViewImportCalcGridsInternal(
                View, designerDoc, sceneDef, sceneIds, mode.HeatMapOverride, filterToViewBounds);
        }
    }
}
