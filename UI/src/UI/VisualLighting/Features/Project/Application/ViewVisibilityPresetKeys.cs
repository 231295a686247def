namespace UI.VisualLighting.Features.Project.Application;

/// <summary>Names under which view visibility presets are stored.</summary>
public static class ViewVisibilityPresetKeys
{
    /// <summary>The preset that mirrors the view's own visibility (nothing forced).</summary>
    public const string MirrorZeroServerName = "MirrorZero";
}
