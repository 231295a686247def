/*
 * Lighting fixtures page that is its own data context and reports through IsGuidedHost whether a
 * GuidedExportPage encloses it. When a fixture row's context menu opens, the menu takes its
 * DataContext from the row's Tag. The filter popup is re-anchored to the clicked button, toggled,
 * and placed by a custom callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class LightingFixturesPage
{
    public static readonly DependencyProperty IsGuidedHostProperty =
        DependencyProperty.Register(
            nameof(IsGuidedHost),
            typeof(bool),
            typeof(LightingFixturesPage),
            new PropertyMetadata(false));

    public bool IsGuidedHost
    {
        get => (bool)GetValue(IsGuidedHostProperty);
        set => SetValue(IsGuidedHostProperty, value);
    }

    public LightingFixturesPage(
        ProjectViewModel viewModel,
        IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
        FixtureFilterPopup.CustomPopupPlacementCallback = RightAlignedBelow;
        themeWatcherService.Watch(this);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
        UpdateHostMode();
        Dispatcher.InvokeAsync(UpdateHostMode, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateHostMode()
    {
        IsGuidedHost = this.FindAncestor<GuidedExportPage>() is not null;
    }

    private void OnFixtureRowContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
        {
            return;
        }

        // A row with a null Tag leaves the menu's DataContext as it was.
        if (menu.PlacementTarget is FrameworkElement { Tag: not null } row)
        {
            menu.DataContext = row.Tag;
        }
    }

    private void OnFixtureFilterClick(object sender, RoutedEventArgs e)
    {
        // Only a UIElement sender re-anchors the popup; any other sender leaves its previous
        // PlacementTarget in place.
        if (sender is System.Windows.UIElement button)
            FixtureFilterPopup.PlacementTarget = button;
        UiAnimationHelper.TogglePopup(FixtureFilterPopup);
    }

    private static CustomPopupPlacement[] RightAlignedBelow(Size popupSize, Size targetSize, Point offset)
    {
        const double xAdjustment = 12;
        const double yAdjustment = 4;
        const double slideDistance = 12;
        // The right edges line up, shifted 12 to the right. For example, a 100-wide button, a
        // 250-wide popup and zero offset give x = 100 - 250 + 12 = -138.
        var x = targetSize.Width - popupSize.Width + xAdjustment + offset.X;
        // The popup's top starts 8 above the target's bottom edge (4 - 12), so a 30-high button at
        // zero offset gives y = 22.
        var y = targetSize.Height + yAdjustment - slideDistance + offset.Y;
        var placement = new Point(x, y);
        return [new CustomPopupPlacement(placement, PopupPrimaryAxis.None)];
    }
}
