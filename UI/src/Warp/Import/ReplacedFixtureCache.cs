using System;
using System.Collections.Generic;

namespace Warp.Import
{
    /// <summary>
    /// Per-document snapshot of the element ids whose factors are derived from replaced fixtures.
    /// </summary>
    internal static class ReplacedFixtureCache
    {
        private static readonly Dictionary<int, IReadOnlyList<long>> ByDocument = new Dictionary<int, IReadOnlyList<long>>();

        /// <summary>Return the cached snapshot for a document, building it on first access.</summary>
        public static IReadOnlyList<long> GetOrAdd(int documentKey, Func<IReadOnlyList<long>> create)
        {
            lock (ByDocument)
            {
                if (ByDocument.TryGetValue(documentKey, out var existing))
                    return existing;
            }

            // Runs outside the lock, so a slow build never holds up other documents' lookups, but
            // concurrent first calls may both build.
            var built = create();

            // Overwrites any snapshot stored meanwhile. If create throws, nothing is cached.
            lock (ByDocument)
                ByDocument[documentKey] = built;

            return built;
        }

        /// <summary>Drop a document's snapshot; the next query rebuilds it.</summary>
        public static void Remove(int documentKey)
        {
            lock (ByDocument)
                ByDocument.Remove(documentKey);
        }
    }
}
