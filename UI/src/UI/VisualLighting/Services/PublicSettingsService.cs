namespace UI.VisualLighting.Services;

/// <summary>Settings shipped with the add-in.</summary>
public static class PublicSettingsService
{
    /// <summary>The work-plane grid slots the add-in ships: none (there is no bundled grid set).</summary>
    public const int BundledGridSlotCount = 0;
}
