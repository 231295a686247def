/*
 * Draws the tutorial overlay. A dimming path covers the view with a rounded hole around the
 * current step's anchor, HighlightRect sits over that hole, and a callout is placed beside it or
 * centered. UpdatePosition recomputes all of this on a DataContext change, on StepChanged, on a
 * canvas resize, and every 200 ms while a step is open. Each run publishes the hole's screen
 * bounds, which TutorialOverlayWindow's hit test reads to pass clicks through. Enter and Escape
 * run the view model's Next and Skip commands.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UICore.Tutorial;
using UIMain.ViewModels;

namespace UIMain.Views
{
    public partial class TutorialOverlayView : UserControl
    {
        /// <summary>
        /// Background priority keeps polling behind input and rendering. The timer keeps the
        /// highlight on an anchor that moves without a step change.
        /// </summary>
        private readonly DispatcherTimer _positionTimer;
        private TutorialOverlayViewModel? _viewModel;

        /// <summary>
        /// Screen-pixel bounds of the padded highlight, or null when nothing is highlighted, in
        /// which case no clicks pass through.
        /// </summary>
        public Rect? CurrentHighlightScreenBounds { get; private set; }

        public TutorialOverlayView()
        {
            InitializeComponent();

            DataContextChanged += TutorialOverlayView_DataContextChanged;

            _positionTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _positionTimer.Tick += (_, _) => UpdatePosition();
        }

        private void TutorialOverlayView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the previous view model so a replaced DataContext no longer drives
            // this view.
            if (_viewModel != null)
            {
                _viewModel.StepChanged -= ViewModel_StepChanged;
            }

            _viewModel = DataContext as TutorialOverlayViewModel;
            if (_viewModel != null)
            {
                _viewModel.StepChanged += ViewModel_StepChanged;
            }

            UpdatePosition();
        }

        private void ViewModel_StepChanged(object? sender, EventArgs e)
        {
            // Deferred to Loaded priority so layout for the new step has run before anchor
            // positions are read.
            Dispatcher.BeginInvoke(new Action(UpdatePosition), DispatcherPriority.Loaded);

            if (_viewModel?.IsOpen == true)
            {
                if (!_positionTimer.IsEnabled)
                {
                    _positionTimer.Start();
                }

                // Focus is taken, also deferred, so that KeyDown receives Enter and Escape.
                Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(this)), DispatcherPriority.Loaded);
            }
            else
            {
                _positionTimer.Stop();
            }
        }

        private void TutorialOverlayView_KeyDown(object sender, KeyEventArgs e)
        {
            if (_viewModel == null || !_viewModel.IsOpen)
                return;

            if (e.Key == Key.Enter)
            {
                if (_viewModel.NextCommand.CanExecute())
                    _viewModel.NextCommand.Execute();

                // Marked handled even when the command cannot run, so the key goes no further.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (_viewModel.SkipCommand.CanExecute())
                    _viewModel.SkipCommand.Execute();

                e.Handled = true;
            }
        }

        private void UpdatePosition()
        {
            if (_viewModel == null || !_viewModel.IsOpen)
            {
                CurrentHighlightScreenBounds = null;
                DimPath.Data = null;
                HighlightRect.Visibility = Visibility.Collapsed;
                Callout.Visibility = Visibility.Collapsed;
                return;
            }

            // Math.Max keeps the size non-negative, as the Rect constructor requires.
            RectangleGeometry overlayGeometry = new RectangleGeometry(new Rect(0, 0, Math.Max(ActualWidth, 0), Math.Max(ActualHeight, 0)));

            // For a centered step, an 800 by 600 view places a 300 by 200 callout at 250, 200. A
            // callout larger than the view is pinned at 0.
            if (_viewModel.CurrentStep?.IsCentered == true)
            {
                CurrentHighlightScreenBounds = null;
                DimPath.Data = overlayGeometry;
                HighlightRect.Visibility = Visibility.Collapsed;
                Callout.Visibility = Visibility.Visible;

                Callout.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size calloutSize = Callout.DesiredSize;
                Canvas.SetLeft(Callout, Math.Max(0, (ActualWidth - calloutSize.Width) / 2));
                Canvas.SetTop(Callout, Math.Max(0, (ActualHeight - calloutSize.Height) / 2));
                return;
            }

            FrameworkElement? anchor;
            // Without a visible anchor, the view stays fully dimmed with no callout, and null
            // bounds let no clicks through.
            if (!_viewModel.TryGetCurrentAnchor(out anchor) || anchor == null || !anchor.IsVisible)
            {
                CurrentHighlightScreenBounds = null;
                DimPath.Data = overlayGeometry;
                HighlightRect.Visibility = Visibility.Collapsed;
                Callout.Visibility = Visibility.Collapsed;
                return;
            }

            HighlightRect.Visibility = Visibility.Visible;
            Callout.Visibility = Visibility.Visible;

            // The anchor's origin goes through screen coordinates into this view's coordinates,
            // which works across windows.
            Point anchorTopLeftInWindow = PointFromScreen(anchor.PointToScreen(new Point(0, 0)));
            Rect anchorBounds = new Rect(anchorTopLeftInWindow, new Size(anchor.ActualWidth, anchor.ActualHeight));
            // Pads 6 units per side: an anchor at 100, 40 sized 80 by 24 gives a highlight at 94,
            // 34 sized 92 by 36.
            Rect highlightBounds = new Rect(anchorBounds.X - 6, anchorBounds.Y - 6, anchorBounds.Width + 12, anchorBounds.Height + 12);

            Point highlightTopLeftInScreen = PointToScreen(highlightBounds.TopLeft);
            Point highlightBottomRightInScreen = PointToScreen(highlightBounds.BottomRight);
            CurrentHighlightScreenBounds = new Rect(highlightTopLeftInScreen, highlightBottomRightInScreen);

            // Exclude cuts a hole with 6-unit corner radii out of the full-view dim geometry.
            CombinedGeometry holed = new CombinedGeometry(GeometryCombineMode.Exclude, overlayGeometry, new RectangleGeometry(highlightBounds, 6, 6));
            DimPath.Data = holed;

            Canvas.SetLeft(HighlightRect, highlightBounds.X);
            Canvas.SetTop(HighlightRect, highlightBounds.Y);
            HighlightRect.Width = highlightBounds.Width;
            HighlightRect.Height = highlightBounds.Height;

            Callout.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size calloutDesiredSize = Callout.DesiredSize;

            TutorialCalloutSide side = _viewModel.CurrentStep?.CalloutSide ?? TutorialCalloutSide.Auto;

            double calloutLeft;
            double calloutTop;
            // Left puts the callout 12 units left of the highlight. Right and Bottom pin it 12
            // units from the view's right or bottom edge. Any other named side puts it 12 units
            // below the top.
            switch (side)
            {
                case TutorialCalloutSide.Left:
                    calloutLeft = highlightBounds.X - calloutDesiredSize.Width - 12;
                    calloutTop = highlightBounds.Y;
                    break;
                case TutorialCalloutSide.Right:
                    calloutLeft = ActualWidth - calloutDesiredSize.Width - 12;
                    calloutTop = highlightBounds.Y;
                    break;
                case TutorialCalloutSide.Bottom:
                    calloutLeft = highlightBounds.X;
                    calloutTop = ActualHeight - calloutDesiredSize.Height - 12;
                    break;
                default:
                    calloutLeft = highlightBounds.X;
                    calloutTop = 12;
                    break;
                // Example: with the highlight's right edge at 174 in a 400-wide view, a 300-wide
                // callout would end at 486, so it moves below to Bottom + 12. If it overflows
                // there too, it goes above, clipped at 0.
                case TutorialCalloutSide.Auto:
                    calloutLeft = highlightBounds.Right + 12;
                    calloutTop = highlightBounds.Y;
                    if (calloutLeft + calloutDesiredSize.Width > ActualWidth)
                    {
                        calloutLeft = highlightBounds.X;
                        calloutTop = highlightBounds.Bottom + 12;
                        if (calloutTop + calloutDesiredSize.Height > ActualHeight)
                        {
                            calloutTop = Math.Max(0, highlightBounds.Y - calloutDesiredSize.Height - 12);
                        }
                    }
                    break;
            }

            // Keeps an 8-unit margin. When the callout is larger than the view, Math.Max wins and
            // it sits at 8.
            calloutLeft = Math.Max(8, Math.Min(calloutLeft, ActualWidth - calloutDesiredSize.Width - 8));
            calloutTop = Math.Max(8, Math.Min(calloutTop, ActualHeight - calloutDesiredSize.Height - 8));

            Canvas.SetLeft(Callout, calloutLeft);
            Canvas.SetTop(Callout, calloutTop);
        }

        /// <summary>
        /// The dim geometry spans the view's actual size, so it is rebuilt on every canvas resize.
        /// </summary>
        private void RootCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePosition();
        }
    }
}
