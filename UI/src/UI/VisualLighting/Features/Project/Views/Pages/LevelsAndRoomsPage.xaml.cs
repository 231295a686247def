/*
 * Levels and rooms page that records whether a GuidedExportPage encloses it. It also lets the
 * list's context menu open only after a right-click on an item. A shared flag carries that result
 * from the right-button press to the following ContextMenuOpening.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class LevelsAndRoomsPage : IPreparesForNavigationAway
{
    public static readonly DependencyProperty IsGuidedHostProperty =
        DependencyProperty.Register(
            nameof(IsGuidedHost),
            typeof(bool),
            typeof(LevelsAndRoomsPage),
            new PropertyMetadata(false));

    public bool IsGuidedHost
    {
        get => (bool)GetValue(IsGuidedHostProperty);
        set => SetValue(IsGuidedHostProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
        UpdateHostMode();
        Dispatcher.InvokeAsync(UpdateHostMode, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateHostMode()
    {
        // This is true only when a GuidedExportPage is found among the ancestors, and the Loaded
        // handler runs it again once layout settles.
        IsGuidedHost = this.FindAncestor<GuidedExportPage>() is not null;
    }

    private void OnLevelsRoomsListPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = e.OriginalSource is DependencyObject source
            ? source.FindAncestor<ListBoxItem>(includeSelf: true)
            : null;
        _allowContextMenu = item is not null;
        if (item is null)
        {
            return;
        }
        ViewModel.SetContextMenuTarget(item.DataContext);
        item.IsSelected = true;
        // Handling the preview event also suppresses the bubbling MouseRightButtonDown for this
        // press.
        e.Handled = true;
    }

    private void OnLevelsRoomsListContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (!_allowContextMenu)
        {
            e.Handled = true;
        }
        // The flag is reset after every opening, so one item click cannot allow a later menu that
        // was not preceded by an item click, such as one opened from the keyboard.
        _allowContextMenu = false;
    }
}
