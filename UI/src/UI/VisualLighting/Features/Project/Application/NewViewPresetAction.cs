namespace UI.VisualLighting.Features.Project.Application;

/// <summary>What a preset does to a view it has not been applied to before.</summary>
public enum NewViewPresetAction
{
    /// <summary>Mirror the modes as they are (no category forced on or off).</summary>
    MirrorZero,
    /// <summary>Show every category.</summary>
    ShowAll,
    /// <summary>Hide every category the preset does not name.</summary>
    HideUnlisted
}
