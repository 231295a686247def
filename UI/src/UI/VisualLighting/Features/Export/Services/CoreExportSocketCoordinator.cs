using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The export page's link to the settings it offers: owns the settings badge's state.</summary>
public sealed class CoreExportSocketCoordinator : ObservableObject
{
    public SettingsBadgeController SettingsBadge { get; } = new();
}
