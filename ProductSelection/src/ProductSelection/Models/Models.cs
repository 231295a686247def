/*
 * Read-only series data: SeriesDetails holds a series' identity, texts, links and product count in
 * init-only members, plus name/value VisualAttributeItem pairs. Strings default to empty and
 * Attributes to an empty array, so unset members are never null.
 */
namespace ProductSelection.Models;

public record SeriesDetails
{
    public int SeriesID { get; init; }
    public string SeriesName { get; init; } = string.Empty;
    public string ProductType { get; init; } = string.Empty;
    public string BrandName { get; init; } = string.Empty;
    public string ShortDescription { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string SearchWords { get; init; } = string.Empty;
    public string Listings { get; init; } = string.Empty;
    public string Features { get; init; } = string.Empty;
    public string IntendedUse { get; init; } = string.Empty;
    public string Website { get; init; } = string.Empty;
    public string ImageURL { get; init; } = string.Empty;
    public string ThumbnailURL { get; init; } = string.Empty;
    public int ProductCount { get; init; }
    public VisualAttributeItem[] Attributes { get; init; } = 
        Array.Empty<VisualAttributeItem>();
}

/// <summary>
/// Positional record, so two items with equal Name and Value compare equal.
/// </summary>
public record VisualAttributeItem(
    string Name,
    string Value);
