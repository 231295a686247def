/*
 * Records whether a calculation was started by hand, and ForManualRun builds the manual case.
 */
namespace UI.VisualLighting.Services.Analysis;

/// <summary>Why a calculation runs.</summary>
public sealed record CalculationContext(bool IsManualRun)
{
    public static CalculationContext ForManualRun() => new(true);
}
