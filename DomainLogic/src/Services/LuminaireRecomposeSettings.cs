/*
 * Init-only settings for recomposing a luminaire: preset id, arm length, pole height, pole
 * visibility and a length unit label.
 */
namespace DomainLogic.Services;

public sealed class LuminaireRecomposeSettings
{
    public required string PresetId { get; init; }
    public required double ArmLength { get; init; }
    public required double PoleHeight { get; init; }
    public required bool ShowPole { get; init; }
    public required string LengthUnitAbbreviation { get; init; }
}
