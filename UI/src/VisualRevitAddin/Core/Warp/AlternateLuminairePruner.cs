/*
 * Prunes alternate luminaire definitions in place and reports how much was removed. First,
 * alternate links on source definitions and alternates that resolve to the same product key are
 * collapsed, keeping the first guid of each key. Next, a walk from the source definitions' links
 * finds every alternate still reachable, and the rest are removed. Last, photometry that only
 * removed alternates referenced is removed too. Photometry content keys are cached per guid for
 * the whole call, so each blob is hashed at most once.
 */
using System.IO;
using Turbolift.WarpClasses;
using System.Globalization;
using System.Security.Cryptography;

namespace VisualRevitAddin.Core.Warp;

/// <summary>
/// Counts of what one prune removed; default means all zeros.
/// </summary>
public readonly record struct AlternateLuminairePruneResult(
    int RemovedLinks,
    int RemovedDefinitions,
    int RemovedPhotometry);

public static class AlternateLuminairePruner
{
    public static AlternateLuminairePruneResult Prune(
        IEnumerable<WarpLuminaireDefinition> definitions,
        List<WarpLuminaireDefinition>? alternates,
        List<WarpPhotometricData>? photometryDefinitions,
        IEnumerable<Guid>? preferredNativeGuids = null)
    {
        // With no alternates nothing is changed, not even duplicate links on source definitions.
        if (alternates == null || alternates.Count == 0)
            return default;

        var alternatesByGuid = LuminaireDocumentIndex.BuildDefinitionLookup(alternates);
        var photometryByGuid = LuminaireDocumentIndex.BuildGuidLookup(
            photometryDefinitions,
            photometry => photometry.Guid);
        var exportedGuids = (preferredNativeGuids ?? Array.Empty<Guid>()).ToHashSet();
        // Shared cache of photometry guid to content key, filled by GetPhotometryContentKey across
        // every definition in this call.
        var photometryKeys = new Dictionary<Guid, string>();
        var sourceDefinitions = definitions?.Where(definition => definition != null)
            .ToList() ?? new List<WarpLuminaireDefinition>();

        var removedLinks = 0;
        // Alternates are deduplicated too, because their own AlternateDefinitions are followed in
        // the reachability walk below.
        foreach (var definition in sourceDefinitions.Concat(alternatesByGuid.Values))
        {
            if (definition.AlternateDefinitions == null || definition.AlternateDefinitions.Count < 2)
                continue;

            // Example: links [A,B,A,C] where B and C share a key become distinct [A,B,C], then two
            // groups {A} and {B,C}. That counts 4 - 2 = 2 removed links and leaves [A,B], in
            // first-occurrence order.
            var semanticGroups = definition.AlternateDefinitions
                .Distinct()
                .GroupBy(guid => GetAlternateProductKey(
                    guid,
                    alternatesByGuid,
                    photometryByGuid,
                    photometryKeys))
                .ToList();
            // Equal counts means no repeated guid and no shared key, so the list is left as is.
            if (semanticGroups.Count == definition.AlternateDefinitions.Count)
                continue;

            removedLinks += definition.AlternateDefinitions.Count - semanticGroups.Count;
            definition.AlternateDefinitions = semanticGroups
                .Select(group => group.First())
                .ToList();
        }

        var linkedAlternateGuids = new HashSet<Guid>();
        // Breadth-first walk seeded from source definitions only. Add failing stops revisits and
        // cycles. A guid with no matching alternate is skipped, so links are not followed through
        // it.
        var pending = new Queue<Guid>(
            sourceDefinitions.SelectMany(definition => definition.AlternateDefinitions ?? new List<Guid>()));
        while (pending.Count > 0)
        {
            var guid = pending.Dequeue();
            if (!alternatesByGuid.TryGetValue(guid, out var alternate)
                || !linkedAlternateGuids.Add(guid))
            {
                continue;
            }

            foreach (var child in alternate.AlternateDefinitions ?? new List<Guid>())
                pending.Enqueue(child);
        }

        var definitionsToRemove = alternates
            .Where(definition => definition != null
                && !linkedAlternateGuids.Contains(definition.Guid))
            .ToList();
        // Links may have been collapsed, but with no definitions removed, the photometry list is
        // not touched.
        if (definitionsToRemove.Count == 0)
            return new AlternateLuminairePruneResult(removedLinks, 0, 0);

        alternates.RemoveAll(definition => definition != null
            && !linkedAlternateGuids.Contains(definition.Guid));

        // Photometry still used by any remaining source or alternate definition is kept, even if a
        // removed alternate also used it.
        var survivingPhotometryGuids = sourceDefinitions.Concat(alternates)
            .Where(definition => definition != null)
            .SelectMany(definition => definition.PhotometryInstances ?? new List<WarpPhotometryInstance>())
            .Where(instance => instance != null)
            .Select(instance => instance.PhotometryGuid)
            .ToHashSet();

        var orphanedPhotometryGuids = definitionsToRemove
            .SelectMany(definition => definition.PhotometryInstances ?? new List<WarpPhotometryInstance>())
            .Where(instance => instance != null)
            .Select(instance => instance.PhotometryGuid)
            .Where(guid => !survivingPhotometryGuids.Contains(guid))
            .ToHashSet();
        // A null photometry list counts as zero removed.
        var removedPhotometry = photometryDefinitions?.RemoveAll(photometry =>
            photometry != null
            && orphanedPhotometryGuids.Contains(photometry.Guid)) ?? 0;
        return new AlternateLuminairePruneResult(
            removedLinks,
            definitionsToRemove.Count,
            removedPhotometry);
    }

    /// <summary>
    /// Guids with no known alternate get a guid-specific key, so they never merge. Revit geometry
    /// merges by a positive native ID. Other definitions merge when their trimmed descriptive
    /// fields, LLF in round-trip form, component parameters and photometry content all match.
    /// Parameters named Color are left out, so alternates that differ only by Color collapse
    /// together.
    /// </summary>
    private static string GetAlternateProductKey(
        Guid alternateGuid,
        IReadOnlyDictionary<Guid, WarpLuminaireDefinition> alternatesByGuid,
        IReadOnlyDictionary<Guid, WarpPhotometricData> photometryByGuid,
        IDictionary<Guid, string> photometryKeys)
    {
        if (!alternatesByGuid.TryGetValue(alternateGuid, out var alternate))
            return $"guid:{alternateGuid:N}";

        if (LuminaireDefinitionRules.IsRevitGeometry(alternate))
            return alternate.ID > 0 ? $"native:{alternate.ID}" : $"guid:{alternateGuid:N}";

        var componentKeys = (alternate.Components ?? new List<WarpLuminaireComponent>())
            .Select(component => string.Join(",",
                (component?.LuminaireParameters ?? new List<WarpParameterData>())
                    .Where(parameter => parameter != null && parameter.Name != "Color")
                    .OrderBy(parameter => parameter.Name, StringComparer.Ordinal)
                    .Select(parameter => parameter.Name + "=" +
                                         Convert.ToString(parameter.Value, CultureInfo.InvariantCulture))));
        // Photometry keys are sorted, so instance order does not change the key, while component
        // order does.
        var photometryKeysForDefinition = (alternate.PhotometryInstances ?? [])
            .Where(instance => instance != null)
            .Select(instance => GetPhotometryContentKey(
                instance.PhotometryGuid,
                photometryByGuid,
                photometryKeys))
            .OrderBy(key => key, StringComparer.Ordinal);

        return string.Join("|",
            "visual",
            alternate.Catalog?.Trim(),
            alternate.Manufacturer?.Trim(),
            alternate.Description?.Trim(),
            alternate.Label?.Trim(),
            alternate.HostType?.Trim(),
            alternate.LLF.ToString("R", CultureInfo.InvariantCulture),
            string.Join(";", componentKeys),
            string.Join(";", photometryKeysForDefinition));
    }

    /// <summary>
    /// Returns the cached key when present. Unknown photometry gets a guid-specific missing key,
    /// which is also cached.
    /// </summary>
    private static string GetPhotometryContentKey(
        Guid photometryGuid,
        IReadOnlyDictionary<Guid, WarpPhotometricData> photometryByGuid,
        IDictionary<Guid, string> photometryKeys)
    {
        if (photometryKeys.TryGetValue(photometryGuid, out var existing))
            return existing;

        if (!photometryByGuid.TryGetValue(photometryGuid, out var photometry))
        {
            var missingKey = $"missing:{photometryGuid:N}";
            photometryKeys[photometryGuid] = missingKey;
            return missingKey;
        }

        var blob = photometry.ExtensibleDataBlob;
        // Non-empty blobs are compared by base64 SHA-256. Without a blob, only the IES file name
        // is used, so files in different folders with the same name match.
        var blobKey = blob is { Length: > 0 }
            ? Convert.ToBase64String(SHA256.HashData(blob))
            : Path.GetFileName(photometry.IESFilepath ?? string.Empty);
        // The label takes part only when ShowInBOM is set or there is no blob to identify the
        // content.
        var key = string.Join(",",
            photometry.Catalog?.Trim(),
            photometry.ShowInBOM || blob is not { Length: > 0 }
                ? photometry.Label?.Trim()
                : null,
            photometry.PhotometricType.ToString(CultureInfo.InvariantCulture),
            photometry.ShowInBOM ? "bom" : "-",
            blobKey);
        photometryKeys[photometryGuid] = key;
        return key;
    }
}
