/*
 * Widens the tree's virtualization cache while the vertical scrollbar thumb is dragged, and
 * shrinks it again once scrolling ends. It also lets context menus open only over tree items. The
 * IsTreeCacheExpandedForDrag property carries the drag state, and its change callback applies the
 * matching cache length. At the end of a scroll, the shrink is queued at ContextIdle priority. A
 * new drag aborts that queued shrink, and navigating away shrinks the cache at once.
 */
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Page = System.Windows.Controls.Page;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class LevelsAndRoomsPage : Page, IPreparesForNavigationAway
{
    /// <summary>
    /// Idle keeps 2 cache units on each side of the viewport and a drag keeps 12, so fast thumb
    /// moves land on items already realized.
    /// </summary>
    private static readonly VirtualizationCacheLength IdleTreeCacheLength = new(2, 2);
    private static readonly VirtualizationCacheLength DragTreeCacheLength = new(12, 12);

    public bool IsTreeCacheExpandedForDrag
    {
        get => (bool)GetValue(IsTreeCacheExpandedForDragProperty);
        set => SetValue(IsTreeCacheExpandedForDragProperty, value);
    }

    static LevelsAndRoomsPage()
    {
        IsTreeCacheExpandedForDragProperty = DependencyProperty.Register(
            nameof(IsTreeCacheExpandedForDrag),
            typeof(bool),
            typeof(LevelsAndRoomsPage),
            new PropertyMetadata(false, OnIsTreeCacheExpandedForDragChanged));
    }

    public LevelsAndRoomsPage(ProjectViewModel viewModel, IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
        // The handler receives ScrollBar.ScrollEvent as it bubbles up from the tree's own
        // scrollbars.
        LevelsRoomsTree.AddHandler(
            ScrollBar.ScrollEvent,
            new ScrollEventHandler(OnLevelsRoomsTreeScroll));

        themeWatcherService.Watch(this);
        Loaded += OnLoaded;
    }

    public void PrepareForNavigationAway()
    {
        // The cache is reset and any queued restore cancelled before the page content is
        // collapsed.
        RestoreIdleTreeCache();
        NavigationAwayPreparation.CollapsePageContent(this);
    }

    private static void OnIsTreeCacheExpandedForDragChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not LevelsAndRoomsPage page)
            return;

        var expanded = (bool)e.NewValue;
        // Drag, queued restore and navigation only set the property; this callback is the one
        // place that changes the panel's cache length.
        VirtualizingPanel.SetCacheLength(
            page.LevelsRoomsTree,
            expanded ? DragTreeCacheLength : IdleTreeCacheLength);
    }

    private void OnLevelsRoomsTreeScroll(object sender, ScrollEventArgs e)
    {
        // Only vertical scrollbar events count; horizontal ones return early.
        if (e.OriginalSource is not ScrollBar scrollBar || scrollBar.Orientation != Orientation.Vertical)
            return;

        switch (e.ScrollEventType)
        {
            // EndScroll and ThumbPosition mark the end of a drag, so the shrink is deferred
            // instead of applied mid-scroll.
            case ScrollEventType.EndScroll:
            case ScrollEventType.ThumbPosition:
                QueueRestoreIdleTreeCache();
                break;
            // ThumbTrack fires repeatedly while the thumb moves; each one cancels any queued
            // shrink and keeps the cache wide.
            case ScrollEventType.ThumbTrack:
                ExpandTreeCacheForDrag();
                break;
        }
    }

    private void ExpandTreeCacheForDrag()
    {
        AbortRestoreIdleCacheOperation();
        // SetCurrentValue changes the effective value without replacing a binding or local value
        // set on the property.
        SetCurrentValue(IsTreeCacheExpandedForDragProperty, true);
    }

    private void QueueRestoreIdleTreeCache()
    {
        AbortRestoreIdleCacheOperation();
        // At ContextIdle the shrink waits until the dispatcher has finished higher-priority work
        // such as layout and input.
        _restoreIdleCacheOperation = Dispatcher.InvokeAsync(
            RestoreIdleTreeCache,
            DispatcherPriority.ContextIdle);
    }

    private void RestoreIdleTreeCache()
    {
        AbortRestoreIdleCacheOperation();
        _restoreIdleCacheOperation = null;
        SetCurrentValue(IsTreeCacheExpandedForDragProperty, false);
    }

    private void AbortRestoreIdleCacheOperation()
    {
        var operation = _restoreIdleCacheOperation;
        // Only a pending operation can be aborted; any other operation is simply dropped from the
        // field.
        if (operation?.Status == DispatcherOperationStatus.Pending)
            operation.Abort();

        _restoreIdleCacheOperation = null;
    }

    private void OnTreeViewPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF raises PreviewMouseRightButtonDown before ContextMenuOpening. Suppress
        // empty-tree-surface menus in that same event; ContextMenuOpening catches keyboard
        // and other routed context-menu requests that do not use the mouse button event.
        var container = (e.OriginalSource as DependencyObject)?
            .FindAncestor<TreeViewItem>(true);
        // This flag is read by OnTreeViewContextMenuOpening, which runs after this event; it is
        // true only when the click landed inside a TreeViewItem.
        _allowContextMenu = container is not null;
        if (container is null)
            return;

        ViewModel.SetContextMenuTarget(container.DataContext);
        container.IsSelected = true;
        // The item is selected and set as the menu target before the press is marked handled.
        e.Handled = true;
    }

    private void OnTreeViewContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A request with no item click before it, such as from the keyboard or empty tree surface,
        // is cancelled, and clearing the flag limits each allowance to one opening.
        if (!_allowContextMenu)
            e.Handled = true;
        _allowContextMenu = false;
    }
}
