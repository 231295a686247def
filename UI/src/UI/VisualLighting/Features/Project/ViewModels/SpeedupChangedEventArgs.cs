using System;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Raised when a category mode change moved the calculation or the export speedup.</summary>
public sealed class SpeedupChangedEventArgs(SpeedupDirection calculationDirection, SpeedupDirection exportDirection) : EventArgs
{
    public SpeedupDirection CalculationDirection { get; } = calculationDirection;

    public SpeedupDirection ExportDirection { get; } = exportDirection;
}
