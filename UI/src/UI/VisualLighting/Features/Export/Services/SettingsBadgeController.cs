using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The badge that draws the user to the export settings until they have been seen.</summary>
public sealed partial class SettingsBadgeController : ObservableObject
{
    [ObservableProperty]
    private bool _isActive;

    /// <summary>Shows the badge (until <see cref="Dismiss"/>).</summary>
    public void Start() => IsActive = true;

    public void Dismiss() => IsActive = false;
}
