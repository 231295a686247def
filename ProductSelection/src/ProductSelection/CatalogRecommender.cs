/*
 * Builds a catalog co-occurrence table from a CSV of project, catalog and quantity rows, then
 * suggests catalogs that shared projects with the ones given. The constructor runs ParseCsv,
 * BuildProjectCatalogMap and BuildCoOccurrence in that order, and the resulting table is the only
 * state, read by both RecommendProducts overloads and by WriteCoOccuranceData. A missing file
 * leaves the table empty, so every recommendation comes back empty. Catalog values are cut to the
 * text before the first space throughout, so "X1 red" and "X1" share one key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ProductSelection
{
    public class CatalogRecommender
    {
        /// <summary>
        /// Maps catalog A to each catalog B that appears in at least one project with it, counting
        /// the distinct projects holding both; the count for A to B always equals B to A.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> coOccurance;

        public CatalogRecommender(string csvPath)
        {
            // A missing file is not an error here: the table stays empty instead of letting
            // ParseCsv throw.
            if(!File.Exists(csvPath))
            { 
                coOccurance = new Dictionary<string, Dictionary<string, int>>();
                return;
            }
            var data = ParseCsv(csvPath);
            var projectCatalogMap = BuildProjectCatalogMap(data);
            coOccurance = BuildCoOccurrence(projectCatalogMap);
        }

        public List<string> RecommendProducts(string catalog)
        {
            if (string.IsNullOrWhiteSpace(catalog))
            {
                return new List<string>();
            }
            // Reduces the input to its first space-separated token and returns up to five partners
            // ranked by shared project count.
            return Recommend(catalog.Split(' ')[0].Trim(), coOccurance);
        }
        /// <summary>
        /// Each distinct input adds its top `limit` partners with their counts, the counts are
        /// summed across inputs, and the top `limit` sums are returned. Example: inputs A and B, A
        /// has {C:3, D:1}, B has {C:2, A:4}; A is dropped as an input, C sums to 5, D to 1, giving
        /// [C, D].
        /// </summary>
        public List<string> RecommendProducts(List<string> catalogs, int limit = 5)
        {
            Dictionary<string, int> recomendations = new Dictionary<string, int>();
            List<string> cleanedCatologIds = catalogs.Select(x => x.Split(' ')[0].Trim()).Distinct().ToList();
            foreach (var catalog in cleanedCatologIds)
            {
                var suggestions = RecommendWithRating(catalog, coOccurance, limit);
                foreach (var suggestion in suggestions)
                {
                    // Catalogs already in the input are never suggested back.
                    if (cleanedCatologIds.Contains(suggestion.Key))
                    {
                        continue;
                    }
                    if (recomendations.ContainsKey(suggestion.Key))
                    {
                        recomendations[suggestion.Key] += suggestion.Value;
                    }
                    else
                    {
                        recomendations.Add(suggestion.Key, suggestion.Value);
                    }
                }
            }
           return  recomendations.OrderByDescending(kv => kv.Value).Take(limit).Select(x => x.Key).ToList();
        }


        // Parses CSV lines into (Project, Catalog, Quantity) rows
        private static List<(string Project, string Catalog, int Quantity)> ParseCsv(string csvPath)
        {
            if (!File.Exists(csvPath))
                throw new FileNotFoundException("File not found: " + csvPath);

            var lines = File.ReadAllLines(csvPath);
            var data = new List<(string Project, string Catalog, int Quantity)>();

            foreach (var line in lines)
            {
                // Rows with fewer than three fields, or a third field that is not an integer, such
                // as a header line, are skipped.
                var parts = line.Split(','); // assumes comma separation

                if (parts.Length >= 3 && int.TryParse(parts[2].Trim(), out int quantity))
                {
                    var cleanCatalog = parts[1].Trim().Split(' ')[0].Trim();
                    data.Add((parts[0].Trim(), cleanCatalog, quantity));
                }
            }

            return data;
        }

        // Build a lookup: Project → Set of CatalogIds in that project
        private static Dictionary<string, HashSet<string>> BuildProjectCatalogMap(List<(string Project, string Catalog, int Quantity)> data)
        {
            var map = new Dictionary<string, HashSet<string>>();

            foreach (var (Project,Catalog, Quantity) in data)
            {
                if (!map.ContainsKey(Project))
                {
                    // The set removes a catalog listed twice in one project, so each project adds
                    // at most one to any pair count.
                    map[Project] = new HashSet<string>();
                }

                map[Project].Add(Catalog);
            }

            return map;
        }

        // Build co-occurrence table: For every pair of CatalogIds in the same project, count
        private static Dictionary<string, Dictionary<string, int>> BuildCoOccurrence(
            Dictionary<string, HashSet<string>> projectCatalogMap)
        {
            var coOccurrence = new Dictionary<string, Dictionary<string, int>>();

            foreach (var projectCatalogs in projectCatalogMap.Values)
            {
                // For a project holding {A, B, C}, each ordered pair gets one: A to B, A to C, B
                // to A, B to C, C to A, C to B. A project with a single catalog still creates its
                // entry, with no partners.
                foreach (var CatalogA in projectCatalogs)
                {
                    if (!coOccurrence.ContainsKey(CatalogA))
                    {
                        coOccurrence[CatalogA] = new Dictionary<string, int>();
                    }

                    foreach (var CatalogB in projectCatalogs)
                    {
                        if (CatalogA == CatalogB)
                        {
                            continue;
                        }

                        if(!coOccurrence[CatalogA].ContainsKey(CatalogB))
                        {
                            coOccurrence[CatalogA][CatalogB] = 0;
                        }
                        coOccurrence[CatalogA][CatalogB] += 1;
                    }
                }
            }
            return coOccurrence;
        }

        // Recommend products from co-occurrence data
        private static List<string> Recommend(string catalog, Dictionary<string, Dictionary<string, int>> coOccurrence, int topN = 5)
        {
            // An unknown catalog yields an empty list rather than a missing-key exception.
            if (!coOccurrence.ContainsKey(catalog))
            {
                return new List<string>();
            }

            return coOccurrence[catalog]
                    .OrderByDescending(kv => kv.Value) // Sort most common first
                    .Take(topN).Select(kv => kv.Key)   // Return top N products
                    .ToList();
        }

        // Recommend products from co-occurrence data
        private static Dictionary<string, int> RecommendWithRating(string catalog, Dictionary<string, Dictionary<string, int>> coOccurrence, int topN = 5)
        {
            if (!coOccurrence.ContainsKey(catalog))
            {
                return new Dictionary<string, int>();
            }

            // Keys stay unique because they come from a dictionary, so ToDictionary cannot hit a
            // duplicate.
            return coOccurrence[catalog]
                    .OrderByDescending(kv => kv.Value) // Sort most common first
                    .Take(topN).ToDictionary(x => x.Key, x => x.Value);
        }
        public void WriteCoOccuranceData(string path)
        {
            // Writes one "A,B,count" line per ordered pair, so each pair appears in both
            // directions; an existing file is replaced.
            using (StreamWriter coOccuranceWriter = new StreamWriter(path, false)) // Append = false, overwrite = true
            {
                foreach (var outer in coOccurance.Keys)
                {
                    foreach (var inner in coOccurance[outer])
                    {
                        coOccuranceWriter.Write(outer);
                        coOccuranceWriter.Write(",");
                        coOccuranceWriter.Write(inner.Key);
                        coOccuranceWriter.Write(",");
                        coOccuranceWriter.Write(inner.Value);
                        coOccuranceWriter.Write(coOccuranceWriter.NewLine);
                    }
                }
                coOccuranceWriter.Close();
            }
        }
    }
}
