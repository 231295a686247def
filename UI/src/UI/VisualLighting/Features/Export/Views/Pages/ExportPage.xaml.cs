/*
 * Code-behind for a WPF export page that replays or clears entrance animations on two sections as
 * the view model's workspace-preparation state changes, and adds mouse-wheel and click-drag
 * horizontal scrolling to card rows. Changes to a few view-model properties are merged into one
 * Render-priority dispatcher pass. That pass clears the sections while preparing, plays a fly-in
 * once preparation ends, and otherwise resets them. A flag guards the view-model subscription so
 * the constructor and every Loaded event attach it once, and Unloaded detaches it. In the card
 * rows, a click that never became a drag scrolls a clipped card fully into view.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using Wpf.Ui.Animations;

namespace UI.VisualLighting.Features.Export.Views.Pages;

public sealed partial class ExportPage : Page
{
    public ExportPage(ExportViewModel viewModel, IThemeWatcherService themeWatcherService)
    {
        ViewModel = viewModel;
        // XAML bindings resolve against the page itself, not directly against the view model.
        DataContext = this;

        InitializeComponent();
        themeWatcherService.Watch(this);

        // Subscribing here lets changes raised before the first Loaded still queue an update; the
        // flag makes the repeat call in OnLoaded a no-op.
        SubscribeToViewModel();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // OnUnloaded detaches the handler, so a page that is navigated away from and back to must
        // attach it again here.
        SubscribeToViewModel();
        // Seeding from the current state means a preparation already running at load still gets
        // its completion fly-in when it ends.
        _wasPreparingWorkspace = ViewModel.IsPreparingWorkspace;
        SyncSectionAnimationState();
        GuidedExportReturnTransition.DeferContentReveal(PageContentRoot);
        // ContextIdle runs after pending layout and render work; the IsLoaded check skips the call
        // if the page was unloaded before it ran.
        Dispatcher.InvokeAsync(() =>
        {
            if (!IsLoaded)
            {
                return;
            }

            ViewModel.OnPageNavigatedTo();
        }, DispatcherPriority.ContextIdle);
        QueueSectionAnimationUpdate();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Clearing the flag keeps a pass scheduled before unloading from blocking a new queue
        // request after the page reloads.
        _sectionAnimationUpdateQueued = false;

        if (!_isViewModelSubscribed)
        {
            return;
        }

        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _isViewModelSubscribed = false;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Only these properties change which sections are shown or animated; every other
            // property is ignored.
            case nameof(ExportViewModel.IsPreparingWorkspace):
            case nameof(ExportViewModel.ShowGuidedExportPreparationCard):
            case nameof(ExportViewModel.IsGuidedExportWalkthroughComplete):
            case nameof(ExportViewModel.HasSavedDesignerDocument):
                QueueSectionAnimationUpdate();
                break;
        }
    }

    private void SubscribeToViewModel()
    {
        if (_isViewModelSubscribed)
        {
            return;
        }

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        _isViewModelSubscribed = true;
    }

    private void QueueSectionAnimationUpdate()
    {
        // A change raised off the UI thread is re-posted to the dispatcher first, so the queued
        // flag is only read and written on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(QueueSectionAnimationUpdate), DispatcherPriority.Render);
            return;
        }

        // Several property changes raised together produce a single UpdateSectionAnimations call.
        if (_sectionAnimationUpdateQueued)
        {
            return;
        }

        _sectionAnimationUpdateQueued = true;
        Dispatcher.BeginInvoke(new Action(UpdateSectionAnimations), DispatcherPriority.Render);
    }

    private void UpdateSectionAnimations()
    {
        // Cleared first so that changes raised during this pass can queue another one.
        _sectionAnimationUpdateQueued = false;

        // Example sequence: preparing becomes true, so the sections are staged; it becomes false,
        // so the fly-in plays once and the flag resets; any later change only resets the sections.
        if (ViewModel.IsPreparingWorkspace)
        {
            _wasPreparingWorkspace = true;
            StageSectionEntrances();
            return;
        }

        if (_wasPreparingWorkspace)
        {
            _wasPreparingWorkspace = false;
            PlayPreparationCompleteEntrances();
            return;
        }

        SyncSectionAnimationState();
    }

    private void StageSectionEntrances()
    {
        ResetTransitionElement(GuidedExportCard);
        ResetTransitionElement(SavedSessionSection);
    }

    private void PlayPreparationCompleteEntrances()
    {
        var showGuidedExportCard = ViewModel.ShowGuidedExportPreparationCard;
        var showSavedDesignerDocument = ViewModel.HasSavedDesignerDocument;

        if (!showGuidedExportCard)
        {
            ResetTransitionElement(GuidedExportCard);
        }

        if (!showSavedDesignerDocument)
        {
            ResetTransitionElement(SavedSessionSection);
        }

        // Sections that will not be shown were already reset above; if the page is unloaded, the
        // visible ones also stay reset and are not animated.
        if (!showGuidedExportCard && !showSavedDesignerDocument)
        {
            return;
        }

        if (!IsLoaded)
        {
            return;
        }

        if (showGuidedExportCard)
        {
            ApplySectionTransition(GuidedExportCard);
        }

        if (showSavedDesignerDocument)
        {
            ApplySectionTransition(SavedSessionSection);
        }
    }

    private static void ApplySectionTransition(FrameworkElement element)
    {
        ResetTransitionElement(element);

        // When the provider reports the transition was not applied, the element is reset again so
        // it stays at its plain opacity and position.
        if (!TransitionAnimationProvider.ApplyTransition(
                element,
                Transition.ItemsFlyReverse,
                PreparationTransitionDurationMs))
        {
            ResetTransitionElement(element);
        }
    }

    private void SyncSectionAnimationState()
    {
        ResetTransitionElement(GuidedExportCard);
        ResetTransitionElement(SavedSessionSection);
    }

    private static void ResetTransitionElement(FrameworkElement element)
    {
        // A null animation removes any running or held animation; ClearValue then drops the local
        // value, so style or default opacity applies.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.ClearValue(UIElement.OpacityProperty);

        // Only a TranslateTransform is reset; an element with any other render transform keeps it.
        if (element.RenderTransform is System.Windows.Media.TranslateTransform transform)
        {
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            transform.X = 0;
            transform.Y = 0;
        }
    }

    private void GuidedExportScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            // When the content fits, the event is left unhandled so an outer scroller can still
            // scroll vertically.
            if (sv.ScrollableWidth > 0)
            {
                // Wheel-up gives a positive delta, so a delta of 120 moves the view 120 pixels to
                // the left.
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
                e.Handled = true;
            }
        }
    }

    private void CardScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press only arms dragging; the move handler decides whether it becomes a drag.
        if (sender is ScrollViewer sv && sv.ScrollableWidth > 0 && e.ChangedButton == MouseButton.Left)
        {
            _scrollStartPoint = e.GetPosition(sv);
            _scrollStartOffset = sv.HorizontalOffset;
            _isMouseDown = true;
            _isDragScrolling = false;
        }
    }

    private void CardScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is ScrollViewer sv && _isMouseDown)
        {
            var currentPoint = e.GetPosition(sv);
            var deltaX = currentPoint.X - _scrollStartPoint.X;

            if (!_isDragScrolling)
            {
                // The system drag threshold separates a click from a drag; capturing the mouse
                // keeps move events arriving when the pointer leaves the viewer.
                if (Math.Abs(deltaX) > SystemParameters.MinimumHorizontalDragDistance)
                {
                    _isDragScrolling = true;
                    sv.CaptureMouse();
                }
            }

            if (_isDragScrolling)
            {
                // Content follows the pointer: dragging 50 pixels right from offset 300 scrolls to
                // offset 250.
                sv.ScrollToHorizontalOffset(_scrollStartOffset - deltaX);
                e.Handled = true;
            }
        }
    }

    private void CardScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;

        if (sender is ScrollViewer sv)
        {
            if (_isDragScrolling)
            {
                sv.ReleaseMouseCapture();
                _isDragScrolling = false;
                // Marking the release as handled stops it from reaching the card as a click after
                // a drag.
                e.Handled = true;
            }
            else if (_isMouseDown)
            {
                // It was a click, not a drag. Auto-align the clicked card into view
                // if it is cut off.
                ScrollClickedCardIntoView(sv, e.OriginalSource as System.Windows.DependencyObject);
            }
            _isMouseDown = false;
        }
    }

    private void CardScrollViewer_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Losing capture by any other route ends the drag, so the state cannot stay stuck.
        _isDragScrolling = false;
        _isMouseDown = false;
    }

    private void ScrollClickedCardIntoView(ScrollViewer scrollViewer, System.Windows.DependencyObject? visual)
    {
        if (visual == null) return;

        var current = visual;
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(current);

        // Walk up the visual tree until we find a FrameworkElement whose parent is the UniformGrid
        // (which means it is the actual card container)
        while (parent != null && !(parent is System.Windows.Controls.Primitives.UniformGrid))
        {
            current = parent;
            parent = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        // If the walk reaches the root without meeting a UniformGrid, parent is null and nothing
        // scrolls.
        if (current is System.Windows.FrameworkElement cardElement && parent is System.Windows.Controls.Primitives.UniformGrid grid)
        {
            try
            {
                // The card's X within the grid is compared with the scroll offset, which holds
                // when the grid begins at the left edge of the scrolled content.
                var transform = cardElement.TransformToAncestor(grid);
                var elementOrigin = transform.Transform(new System.Windows.Point(0, 0));
                
                var elementLeft = elementOrigin.X;
                var elementRight = elementLeft + cardElement.ActualWidth;
                
                var viewportLeft = scrollViewer.HorizontalOffset;
                var viewportRight = viewportLeft + scrollViewer.ViewportWidth;

                // Example: a 400-wide viewport at offset 100 shows 100 to 500. A card spanning 450
                // to 600 scrolls to 200, and a card starting at 50 scrolls to 50.
                if (elementLeft < viewportLeft)
                {
                    scrollViewer.ScrollToHorizontalOffset(elementLeft);
                }
                else if (elementRight > viewportRight)
                {
                    scrollViewer.ScrollToHorizontalOffset(elementRight - scrollViewer.ViewportWidth);
                }
            }
            catch (System.InvalidOperationException)
            {
                // TransformToAncestor might throw if the visual is not connected to the grid.
            }
        }
    }
}
