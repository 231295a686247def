namespace UI.VisualLighting.Features.Project.Application;

/// <summary>Options of a visibility preset as the preset window sets them.</summary>
public sealed class PresetWindowOptions
{
    public NewViewPresetAction NewViewAction { get; set; } = NewViewPresetAction.MirrorZero;
}
