using System;
using System.Collections.Generic;
using System.Linq;

namespace Revit.Utilities.Warp.Storage;

// Cache invalidation policy for the VisualExport DataStorage, kept free of the
// Revit API: once cached, only the cached storage's own element id can
// invalidate the cache.
internal static class VisualDataStorageCacheInvalidationPolicy
{
    /// <summary>
    /// Without a cache, deletions alone never trigger a lookup, because a deleted element cannot be
    /// the storage to find.
    /// </summary>
    public static bool ShouldInvalidate(
        long? cachedDataStorageId,
        IEnumerable<long> addedElementIds,
        IEnumerable<long> modifiedElementIds,
        IEnumerable<long> deletedElementIds)
    {
        if (cachedDataStorageId is { } id)
        {
            // Deletion counts here because it leaves the cached id pointing at nothing.
            return addedElementIds.Contains(id)
                   || modifiedElementIds.Contains(id)
                   || deletedElementIds.Contains(id);
        }

        // No cache yet: any added or modified element may be a persisted
        // record, so the storage must be (re)located.
        return addedElementIds.Any() || modifiedElementIds.Any();
    }
}
