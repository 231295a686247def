using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Page = System.Windows.Controls.Page;
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class LightingFixturesPage : Page
{
    public bool IsGuidedHost
    {
        get => (bool)GetValue(IsGuidedHostProperty);
        set => SetValue(IsGuidedHostProperty, value);
    }

    static LightingFixturesPage()
    {
        IsGuidedHostProperty = DependencyProperty.Register(
            nameof(IsGuidedHost),
            typeof(bool),
            typeof(LightingFixturesPage),
            new PropertyMetadata(false));
    }

    public LightingFixturesPage(ProjectViewModel viewModel, IThemeWatcherService themeWatcherService)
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
        if (sender is not ContextMenu menu) return;
        // The row's Tag carries its item. It becomes the menu's DataContext because a ContextMenu
        // is not in the row's visual tree and does not inherit it.
        if (menu.PlacementTarget is FrameworkElement { Tag: { } data })
            menu.DataContext = data;
    }

    private void OnFixtureFilterClick(object sender, RoutedEventArgs e)
    {
        if (sender is UIElement target)
            FixtureFilterPopup.PlacementTarget = target;

        UiAnimationHelper.TogglePopup(FixtureFilterPopup);
    }

    private static CustomPopupPlacement[] RightAlignedBelow(Size popupSize, Size targetSize, Point offset)
    {
        // Right-edge to right-edge rather than the WPF default.
        var popupRight = targetSize.Width - popupSize.Width + 12.0 + offset.X;
        // Drops 12 up from a point 4 below the target. Example: target 30 high gives Y = 22 plus
        // offset.
        var below = targetSize.Height + 4.0 - 12.0 + offset.Y;
        return new[] { new CustomPopupPlacement(new Point(popupRight, below), PopupPrimaryAxis.None) };
    }
}
