/*
 * Holds a fixed, read-only list of luminaire presets. Each preset pairs an id and display name
 * with a placement strategy, head angles in degrees and a flag for whether arm length applies.
 * Lookup goes by id, ignoring case, and an unknown id throws ArgumentException.
 */
namespace DomainLogic.Services;

public sealed class LuminairePresetDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required LuminairePresetStrategy Strategy { get; init; }
    /// <summary>
    /// Pole-based presets list one angle per head, spaced evenly over 360 degrees, for example
    /// Triple uses 0, 120 and 240. The linear preset leaves this list empty.
    /// </summary>
    public required IReadOnlyList<double> HeadAnglesDegrees { get; init; }
    public required bool ArmLengthEnabled { get; init; }
}

public static class LuminairePresetCatalog
{
    private static readonly IReadOnlyList<LuminairePresetDefinition> _presets =
    [
        new LuminairePresetDefinition
        {
            // Two presets share the display name "Single" but differ in id and strategy, so only
            // the id tells them apart.
            Id = "interiorsingle",
            DisplayName = "Single",
            Strategy = LuminairePresetStrategy.Linear,
            HeadAnglesDegrees = Array.Empty<double>(),
            ArmLengthEnabled = false,
        },
        new LuminairePresetDefinition
        {
            Id = "poletop",
            DisplayName = "Pole-Top",
            Strategy = LuminairePresetStrategy.PoleBased,
            HeadAnglesDegrees = [0],
            ArmLengthEnabled = false,
        },
        new LuminairePresetDefinition
        {
            Id = "single",
            DisplayName = "Single",
            Strategy = LuminairePresetStrategy.PoleBased,
            HeadAnglesDegrees = [0],
            ArmLengthEnabled = true,
        },
        new LuminairePresetDefinition
        {
            Id = "twin",
            DisplayName = "Twin",
            Strategy = LuminairePresetStrategy.PoleBased,
            HeadAnglesDegrees = [0, 180],
            ArmLengthEnabled = true,
        },
        new LuminairePresetDefinition
        {
            Id = "triple",
            DisplayName = "Triple",
            Strategy = LuminairePresetStrategy.PoleBased,
            HeadAnglesDegrees = [0, 120, 240],
            ArmLengthEnabled = true,
        },
        new LuminairePresetDefinition
        {
            Id = "quad",
            DisplayName = "Quad",
            Strategy = LuminairePresetStrategy.PoleBased,
            HeadAnglesDegrees = [0, 90, 180, 270],
            ArmLengthEnabled = true,
        },
    ];

    public static IReadOnlyList<LuminairePresetDefinition> Presets => _presets;

    /// <summary>
    /// Matching ignores case, so "TWIN" finds the twin preset. A null id matches nothing and
    /// throws.
    /// </summary>
    public static LuminairePresetDefinition GetById(string id) =>
        _presets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Unknown luminaire preset id: {id}", nameof(id));
}
