/*
 * Decides whether a product definition can be configured as a luminaire. The definition must be
 * non-null and have at least one photometric property. Each photometric property must be IES data
 * with a non-null file, and all those files must equal the first. The first failed check returns
 * at once with its reason; success carries an empty reason.
 */
using DomainData.Entity.FileFormats;
using DomainData.Entity.Products;
using DomainData.Entity.Products.PhotometricData;

namespace DomainLogic.Services;

public sealed class LuminaireConfigurationEligibility
{
    public bool IsEligible { get; init; }

    public string Reason { get; init; } = string.Empty;
}

public static class LuminaireConfigurationValidator
{
    public static LuminaireConfigurationEligibility Evaluate(BaseProductDefinition definition)
    {
        if (definition is null)
            return Ineligible("Select a valid product definition.");

        var photometricData = definition.GetProperties<BasePhotometricData>().ToList();
        if (photometricData.Count == 0)
            return Ineligible("Requires at least one photometric component.");

        var iesFiles = photometricData
            .OfType<IesPhotometricData>()
            .Select(p => p.IesFile)
            .ToList();

        // A count mismatch means some photometric entries are not IES data.
        if (iesFiles.Count != photometricData.Count || iesFiles.Any(f => f is null))
            return Ineligible("Requires photometric components that all reference an IES file.");

        // Index 0 exists because the list is non-empty, and the null check above permits the
        // null-forgiving access.
        var reference = iesFiles[0]!;
        if (!iesFiles.All(f => reference.Equals(f!)))
            return Ineligible("Requires photometric components that all reference the same IES file.");

        return Eligible();
    }

    private static LuminaireConfigurationEligibility Eligible() =>
        new() { IsEligible = true, Reason = string.Empty };

    private static LuminaireConfigurationEligibility Ineligible(string reason) =>
        new() { IsEligible = false, Reason = reason };
}
