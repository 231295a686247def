/*
 * Keeps, per Revit document, a map from caller-chosen string keys to element id values, so display
 * elements can be found again without searching the model. Remember stores an element's id, and
 * Recall looks it up and checks the element with a caller predicate. Recall drops the entry when
 * the element is gone, is not a T, fails the predicate or throws while being read. Document keys
 * from ProjectDocumentIdentity are compared case-insensitively, while entry keys are
 * case-sensitive, and Clear drops one document's whole map.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using System.Collections.Concurrent;

namespace Warp.Import;

internal static class AnalysisDisplayElementCache
{
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, long>> CachesByDocument =
        new(StringComparer.OrdinalIgnoreCase);
    private static ILogger logger;

    public static void SetLogger(ILogger cacheLogger)
    {
        logger = cacheLogger;
    }

    public static void Clear(Document doc)
    {
        var docKey = doc is null ? null : ProjectDocumentIdentity.GetKey(doc);
        if (!string.IsNullOrWhiteSpace(docKey))
            _ = CachesByDocument.TryRemove(docKey, out _);
    }

    public static T Recall<T>(
        Document doc,
        string cacheKey,
        Func<T, bool> stillMatches)
        where T : Element
    {
        long elementId;
        // A null document returns null without touching the cache; otherwise the document's map is
        // created on first use.
        if (doc is null || !CacheFor(doc).TryGetValue(cacheKey, out elementId))
            return null;

        try
        {
            if (doc.GetElement(RevitIdHelper.FromLong(elementId)) is T element && stillMatches(element))
                return element;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Cached display element {ElementId} could not be read", elementId);
        }

        // The entry is removed only if it still holds this same id, so an id stored meanwhile by
        // another Remember for the key is kept.
        Forget(doc, cacheKey, elementId);
        return null;
    }

    private static void Forget(Document doc, string cacheKey, long staleElementId)
    {
        _ = CacheFor(doc).TryRemove(
            new KeyValuePair<string, long>(cacheKey, staleElementId));
    }

    public static T Remember<T>(Document doc, string cacheKey, T element)
        where T : Element
    {
        if (doc is not null && element is not null)
            CacheFor(doc)[cacheKey] = element.Id.GetRevitIdValue();
        return element;
    }

    private static ConcurrentDictionary<string, long> CacheFor(Document doc)
    {
        var docKey = ProjectDocumentIdentity.GetKey(doc);
        return CachesByDocument.GetOrAdd(
            docKey,
            _ => new ConcurrentDictionary<string, long>(StringComparer.Ordinal));
    }
}
