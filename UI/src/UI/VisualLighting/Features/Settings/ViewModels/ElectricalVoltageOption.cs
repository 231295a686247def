namespace UI.VisualLighting.Features.Settings.ViewModels;

/// <summary>A default connector voltage choice; a null value means no default voltage ("Off").</summary>
public sealed record ElectricalVoltageOption(string Label, int? Value)
{
    public override string ToString() => Label;
}
