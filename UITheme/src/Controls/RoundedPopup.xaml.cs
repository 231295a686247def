/*
 * Wraps an inner WPF Popup in a UserControl so views can declare popup content inline, and keeps
 * its border element, PopupBorder, in step with the control while it is open. Width, height and
 * min/max settings, plus the placement target's width, reach PopupBorder through property-change
 * callbacks and the target's SizeChanged. The popup closes on Escape, on ClosePopupCommand and,
 * unless StaysOpen is set, on content button clicks. With StaysOpen set, PopupBorder holds subtree
 * mouse capture so that presses outside it close the popup, while a press on the placement target
 * is passed to the target. Thumb handlers resize the border, and RoundedPopupBody is a separate
 * shadowed ContentControl.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace UITheme.Controls;

#region RoundedPopup

// Views put the popup's content straight inside the element, so that content is PopupContent; the
// control's own XAML (a UserControl root) still fills Content with the inner Popup.
[System.Windows.Markup.ContentProperty(nameof(PopupContent))]
public partial class RoundedPopup : UserControl
{
    /// <summary>
    /// Any element inside PopupBorder can issue this command; the binding added in the constructor
    /// handles it by setting IsOpen to false.
    /// </summary>
    public static readonly RoutedUICommand ClosePopupCommand = new("Close Popup", "ClosePopupCommand", typeof(RoundedPopup));
    /// <summary>
    /// Opened and Closed are bubbling routed events typed as plain EventHandler, so ancestors of
    /// this control can handle them as well as direct subscribers.
    /// </summary>
    public static readonly RoutedEvent OpenedEvent = EventManager.RegisterRoutedEvent(nameof(Opened), RoutingStrategy.Bubble, typeof(EventHandler), typeof(RoundedPopup));
    public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(nameof(Closed), RoutingStrategy.Bubble, typeof(EventHandler), typeof(RoundedPopup));
    /// <summary>
    /// Binds two-way by default, so when the control closes itself (Escape, a button click, an
    /// outside press) a bound source sees IsOpen become false without the view asking for TwoWay.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(RoundedPopup), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    /// <summary>
    /// Changes run OnMirrorPropertyChanged, which, while the popup is open, moves the SizeChanged
    /// subscription to the new target and recomputes the mirrored sizes.
    /// </summary>
    public static readonly DependencyProperty PlacementTargetProperty = DependencyProperty.Register(nameof(PlacementTarget), typeof(UIElement), typeof(RoundedPopup), new PropertyMetadata(null, OnMirrorPropertyChanged));
    /// <summary>
    /// Custom is the WPF placement mode in which a Popup asks its CustomPopupPlacementCallback for
    /// positions; that callback defaults to DefaultPlacementCallback.
    /// </summary>
    public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(nameof(Placement), typeof(PlacementMode), typeof(RoundedPopup), new PropertyMetadata(PlacementMode.Custom));
    /// <summary>
    /// When true, content button clicks leave the popup open and HookOutsideClick installs the
    /// capture-based outside-click handling; when false, neither happens.
    /// </summary>
    public static readonly DependencyProperty StaysOpenProperty = DependencyProperty.Register(nameof(StaysOpen), typeof(bool), typeof(RoundedPopup), new PropertyMetadata(false));
    /// <summary>
    /// Static field initializers run in textual order, so this cached delegate must stay above
    /// CustomPopupPlacementCallbackProperty; if it were moved below, the metadata default would be
    /// registered as null.
    /// </summary>
    private static readonly CustomPopupPlacementCallback DefaultPlacementCallbackHandler = DefaultPlacementCallback;
    public static readonly DependencyProperty CustomPopupPlacementCallbackProperty = DependencyProperty.Register(nameof(CustomPopupPlacementCallback), typeof(CustomPopupPlacementCallback), typeof(RoundedPopup), new PropertyMetadata(DefaultPlacementCallbackHandler));
    public static readonly DependencyProperty HorizontalOffsetProperty = DependencyProperty.Register(nameof(HorizontalOffset), typeof(double), typeof(RoundedPopup), new PropertyMetadata(0.0));
    public static readonly DependencyProperty VerticalOffsetProperty = DependencyProperty.Register(nameof(VerticalOffset), typeof(double), typeof(RoundedPopup), new PropertyMetadata(0.0));
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(RoundedPopup), new PropertyMetadata(new CornerRadius(4)));
    public static readonly DependencyProperty ShadowDepthProperty = DependencyProperty.Register(nameof(ShadowDepth), typeof(double), typeof(RoundedPopup), new PropertyMetadata(4.0));
    public static readonly DependencyProperty ShadowBlurRadiusProperty = DependencyProperty.Register(nameof(ShadowBlurRadius), typeof(double), typeof(RoundedPopup), new PropertyMetadata(6.0));
    public static readonly DependencyProperty ShadowOpacityProperty = DependencyProperty.Register(nameof(ShadowOpacity), typeof(double), typeof(RoundedPopup), new PropertyMetadata(0.4));
    public static readonly DependencyProperty ShadowDirectionProperty = DependencyProperty.Register(nameof(ShadowDirection), typeof(double), typeof(RoundedPopup), new PropertyMetadata((double)300));
    public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(nameof(PopupContent), typeof(object), typeof(RoundedPopup), new PropertyMetadata(null));
    /// <summary>
    /// With this set, ApplyTargetWidth uses the placement target's ActualWidth as the border's
    /// minimum width, so the popup is at least as wide as the target but may grow wider.
    /// </summary>
    public static readonly DependencyProperty MatchTargetWidthProperty = DependencyProperty.Register(nameof(MatchTargetWidth), typeof(bool), typeof(RoundedPopup), new PropertyMetadata(false, OnMirrorPropertyChanged));
    public static readonly DependencyProperty SlideXProperty = DependencyProperty.Register(nameof(SlideX), typeof(double), typeof(RoundedPopup), new PropertyMetadata(0.0));
    public static readonly DependencyProperty SlideYProperty = DependencyProperty.Register(nameof(SlideY), typeof(double), typeof(RoundedPopup), new PropertyMetadata(20.0));
    public static readonly DependencyProperty IsResizableProperty = DependencyProperty.Register(nameof(IsResizable), typeof(bool), typeof(RoundedPopup), new PropertyMetadata(false));
    // ScalingDepth and DropHeight are held for the views that set them (UndoRedoButtons); the slide-in
    // animation uses SlideX/SlideY only.
    public static readonly DependencyProperty ScalingDepthProperty = DependencyProperty.Register(nameof(ScalingDepth), typeof(double), typeof(RoundedPopup), new PropertyMetadata(0.0));
    public static readonly DependencyProperty DropHeightProperty = DependencyProperty.Register(nameof(DropHeight), typeof(double), typeof(RoundedPopup), new PropertyMetadata(0.0));
    /// <summary>
    /// When true, HookOutsideClick installs nothing and a pending mouse-up does not re-capture, so
    /// outside presses are not tracked; toggling it while open re-hooks through
    /// OnIgnoreOutsideClicksChanged.
    /// </summary>
    public static readonly DependencyProperty IgnoreOutsideClicksProperty = DependencyProperty.Register(nameof(IgnoreOutsideClicks), typeof(bool), typeof(RoundedPopup), new PropertyMetadata(false, OnIgnoreOutsideClicksChanged));

    /// <summary>
    /// Shared change callback for PlacementTarget, MatchTargetWidth and, through the static
    /// constructor, the six size properties. It does nothing while the popup is closed; while it is
    /// open, it re-applies both width and height constraints, whichever property changed.
    /// </summary>
    private static void OnMirrorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RoundedPopup popup) return;
        // Only an open popup holds a SizeChanged subscription, so only then is it moved from the
        // old target to the new one; a target that is not a FrameworkElement is skipped on either
        // side.
        if (e.Property == PlacementTargetProperty && popup.IsOpen)
        {
            if (e.OldValue is FrameworkElement oldTarget) { oldTarget.SizeChanged -= popup.OnTargetSizeChanged; }
            if (e.NewValue is FrameworkElement newTarget) { newTarget.SizeChanged += popup.OnTargetSizeChanged; }
        }

        if (popup.IsOpen)
        {
            popup.ApplyTargetWidth();
            popup.ApplyHeightConstraints();
        }
    }

    /// <summary>
    /// Overriding the inherited size properties' metadata adds OnMirrorPropertyChanged to them for
    /// this type, so setting Width, MinHeight and the rest on the control reaches PopupBorder while
    /// the popup is open.
    /// </summary>
    static RoundedPopup()
    {
        FrameworkElement.WidthProperty.OverrideMetadata(typeof(RoundedPopup), new FrameworkPropertyMetadata(OnMirrorPropertyChanged));
        FrameworkElement.HeightProperty.OverrideMetadata(typeof(RoundedPopup), new FrameworkPropertyMetadata(OnMirrorPropertyChanged));
        FrameworkElement.MinWidthProperty.OverrideMetadata(typeof(RoundedPopup), new FrameworkPropertyMetadata(OnMirrorPropertyChanged));
        FrameworkElement.MinHeightProperty.OverrideMetadata(typeof(RoundedPopup), new FrameworkPropertyMetadata(OnMirrorPropertyChanged));
        FrameworkElement.MaxWidthProperty.OverrideMetadata(typeof(RoundedPopup), new FrameworkPropertyMetadata(OnMirrorPropertyChanged));
        FrameworkElement.MaxHeightProperty.OverrideMetadata(typeof(RoundedPopup), new FrameworkPropertyMetadata(OnMirrorPropertyChanged));
    }

    public RoundedPopup()
    {
        // InitializeComponent must come first, because every following line uses PopupBorder,
        // which it connects from the XAML.
        InitializeComponent();
        DataContextChanged += OnRoundedPopupDataContextChanged;
        // ButtonBase.ClickEvent bubbles, so this handler sees clicks from any button nested
        // anywhere inside the popup content.
        PopupBorder.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnContentButtonClicked));
        PopupBorder.CommandBindings.Add(new CommandBinding(ClosePopupCommand, (_, _) => IsOpen = false));
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Set while a press on the placement target has released capture to it, so that OnLostCapture
    /// stays out of the way; OnTargetMouseUp and UnhookOutsideClick clear it.
    /// </summary>
    private bool _captureReleasedToTarget;

    /// <summary>
    /// Runs once, for the mouse-up that ends a press handed to the placement target, wherever in
    /// the window the button is released. It unregisters itself from the element it was attached
    /// to, then queues a re-capture at Input priority so the current mouse-up finishes routing
    /// first; the queued call re-checks that the popup is still open, still StaysOpen and still
    /// tracking outside clicks.
    /// </summary>
    private void OnTargetMouseUp(object sender, MouseButtonEventArgs e)
    {
        ((UIElement)sender).RemoveHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(OnTargetMouseUp));
        _captureReleasedToTarget = false;
        Dispatcher.BeginInvoke(() => { if (IsOpen && StaysOpen && !IgnoreOutsideClicks && Mouse.Captured != PopupBorder) Mouse.Capture(PopupBorder, CaptureMode.SubTree); }, DispatcherPriority.Input);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) IsOpen = false;
    }

    private void OnContentButtonClicked(object sender, RoutedEventArgs e)
    {
        if (!StaysOpen) IsOpen = false;
    }

    /// <summary>
    /// Copies each new DataContext onto PopupBorder, so bindings inside the popup content resolve
    /// against the same object as the control.
    /// </summary>
    private void OnRoundedPopupDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) { if (PopupBorder != null) PopupBorder.DataContext = e.NewValue; }

    /// <summary>
    /// Starts outside-click tracking, but only when StaysOpen is set and IgnoreOutsideClicks is
    /// not. Both handlers are registered with handledEventsToo, so they still run when content
    /// marks the mouse events handled. Capture is queued at Background priority and re-checks
    /// IsOpen and StaysOpen, so it is skipped if the popup closes first; SubTree mode lets elements
    /// inside PopupBorder keep receiving input.
    /// </summary>
    private void HookOutsideClick()
    {
        if (IgnoreOutsideClicks) return;
        if (StaysOpen)
        {
            PopupBorder.AddHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, new MouseButtonEventHandler(OnMouseDownOutside), true);
            PopupBorder.AddHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler(OnLostCapture), true);
            Dispatcher.BeginInvoke(() => { if (IsOpen && StaysOpen) Mouse.Capture(PopupBorder, CaptureMode.SubTree); }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Undoes HookOutsideClick and drops any pending hand-off to the placement target. Removing
    /// handlers that were never added has no effect, so this can run whether or not the hook was
    /// installed.
    /// </summary>
    private void UnhookOutsideClick()
    {
        PopupBorder.RemoveHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, new MouseButtonEventHandler(OnMouseDownOutside));
        PopupBorder.RemoveHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler(OnLostCapture));
        _captureReleasedToTarget = false;
        // Capture is released only when PopupBorder holds it, so capture taken by some other
        // element is left alone.
        if (Mouse.Captured == PopupBorder) Mouse.Capture(null);
    }

    /// <summary>
    /// While PopupBorder holds capture, WPF reports presses outside it through this event. A press
    /// outside both the popup and the placement target closes the popup. A press on the target
    /// either replays a button's click directly or hands capture to the target for the rest of the
    /// press.
    /// </summary>
    private void OnMouseDownOutside(object sender, MouseButtonEventArgs e)
    {
        UIElement? pt = PlacementTarget;
        if (pt is not null && IsMouseOverElement(pt))
        {
            // Mouse is over the placement target - complete the full mouse interaction.
            ButtonBase? button = FindButtonAtMouse(pt);
            if (button is not null)
            {
                // Capture swallowed the mouse-down, so the button never saw it; capture is
                // released and the popup closed first, then Click is raised on the button
                // directly, so its handler runs with the popup already shut.
                if (Mouse.Captured == PopupBorder) Mouse.Capture(null);
                IsOpen = false;
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            }
            else
            {
                // No button was hit: the flag stops OnLostCapture from re-capturing while the
                // target handles the press, and the mouse-up handler, registered with
                // handledEventsToo, takes capture back afterwards.
                _captureReleasedToTarget = true;
                // The button may be let go anywhere in the window, not only over the target.
                (Window.GetWindow(pt) ?? pt).AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(OnTargetMouseUp), true);
                if (Mouse.Captured == PopupBorder) Mouse.Capture(null);
            }
        }
        else
        {
            IsOpen = false;
        }

        return;

        // The mouse position relative to the element must lie within 0 to RenderSize on both axes,
        // edges included; for an 80 by 24 target, a point at (80, 10) counts as over it.
        static bool IsMouseOverElement(UIElement element)
        {
            Point pos = Mouse.GetPosition(element);
            return pos.X >= 0 && pos.Y >= 0 && pos.X <= element.RenderSize.Width && pos.Y <= element.RenderSize.Height;
        }

        // Hit-tests at the mouse position and walks the visual parents upward from the hit
        // element, returning the first ButtonBase. The walk stops on reaching the element itself,
        // so only buttons nested inside the target are found; a failed hit test returns null.
        static ButtonBase? FindButtonAtMouse(UIElement element)
        {
            Point mousePos = Mouse.GetPosition(element);
            Visual? visual = element as Visual;
            if (visual is null) return null;
            HitTestResult? result = VisualTreeHelper.HitTest(visual, mousePos);
            DependencyObject? current = result?.VisualHit;
            while (current is not null && current != element)
            {
                if (current is ButtonBase button) return button;
                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }

    /// <summary>
    /// Keeps PopupBorder holding capture while the popup is open with StaysOpen set, since without
    /// capture, outside presses are no longer reported through OnMouseDownOutside.
    /// </summary>
    private void OnLostCapture(object sender, MouseEventArgs e)
    {
        if (!IsOpen || !StaysOpen || Mouse.Captured == PopupBorder) return;

        // Capture handed to the placement target is taken back once its mouse-up arrives.
        if (_captureReleasedToTarget) return;

        // If capture moved to a child of the popup, don't re-capture -
        // the child needs exclusive capture to process the click.
        if (Mouse.Captured is DependencyObject captured && PopupBorder.IsAncestorOf(captured)) return;

        // The re-capture is queued at Input priority rather than done inside the lost-capture
        // notification, and it re-checks the state when it runs, since the popup may have closed
        // or regained capture in the meantime.
        Dispatcher.BeginInvoke(() => { if (IsOpen && StaysOpen && Mouse.Captured != PopupBorder) Mouse.Capture(PopupBorder, CaptureMode.SubTree); }, DispatcherPriority.Input);
    }

    public event EventHandler Opened
    {
        add => AddHandler(OpenedEvent, value);
        remove => RemoveHandler(OpenedEvent, value);
    }

    public event EventHandler Closed
    {
        add => AddHandler(ClosedEvent, value);
        remove => RemoveHandler(ClosedEvent, value);
    }

    /// <summary>
    /// Subscribes to the current target's size changes so that a MatchTargetWidth popup follows the
    /// target's width; UnhookTargetSizeChanged removes it, and it can only do so while
    /// PlacementTarget still names the same element.
    /// </summary>
    private void HookTargetSizeChanged()
    {
        if (PlacementTarget is FrameworkElement target) target.SizeChanged += OnTargetSizeChanged;
    }

    private void UnhookTargetSizeChanged()
    {
        if (PlacementTarget is FrameworkElement target) target.SizeChanged -= OnTargetSizeChanged;
    }

    /// <summary>
    /// Only the width settings depend on the target, so the height constraints are not recomputed
    /// here.
    /// </summary>
    private void OnTargetSizeChanged(object sender, SizeChangedEventArgs e) { ApplyTargetWidth(); }

    /// <summary>
    /// MinWidth comes from the target's ActualWidth when MatchTargetWidth is set and the target is
    /// a FrameworkElement, and otherwise from the control's MinWidth. A Width that is NaN or not
    /// positive leaves the border auto-sized (NaN), and a MaxWidth that is infinite or not positive
    /// leaves it unbounded. For example, a 180-wide target with MatchTargetWidth gives MinWidth
    /// 180, and Width 0 gives NaN rather than a zero-width border.
    /// </summary>
    private void ApplyTargetWidth()
    {
        if (PopupBorder is null) return;
        // With the deduction at zero, each value passes through unchanged apart from the clamp to
        // non-negative.
        const double bodyWidthDeduction = 0;

        if (MatchTargetWidth && PlacementTarget is FrameworkElement target)
        {
            PopupBorder.MinWidth = Math.Max(0, target.ActualWidth - bodyWidthDeduction);
        }
        else
        {
            PopupBorder.MinWidth = Math.Max(0, MinWidth - bodyWidthDeduction);
        }

        if (!double.IsNaN(Width) && Width > 0)
            PopupBorder.Width = Math.Max(0, Width - bodyWidthDeduction);
        else
            PopupBorder.Width = double.NaN;

        if (!double.IsPositiveInfinity(MaxWidth) && MaxWidth > 0)
            PopupBorder.MaxWidth = Math.Max(0, MaxWidth - bodyWidthDeduction);
        else
            PopupBorder.MaxWidth = double.PositiveInfinity;
    }

    /// <summary>
    /// Copies the control's height settings onto PopupBorder, less the border's top and bottom
    /// margins, so the size including the margin matches the request. With margins of 8 and 8 and
    /// MaxHeight 300, the border gets MaxHeight 284; a MinHeight of 10 gives max(0, 10 − 16) = 0.
    /// Values that are not positive, or are NaN or infinite, fall back to 0, NaN or infinity as for
    /// width.
    /// </summary>
    private void ApplyHeightConstraints()
    {
        if (PopupBorder is null) return;
        // Ensure MinHeight/MaxHeight aren't clipped by the border's Margin
        double verticalSpace = PopupBorder.Margin.Top + PopupBorder.Margin.Bottom;

        if (!double.IsPositiveInfinity(MaxHeight) && MaxHeight > 0)
            PopupBorder.MaxHeight = Math.Max(0, MaxHeight - verticalSpace);
        else
            PopupBorder.MaxHeight = double.PositiveInfinity;

        if (MinHeight > 0)
            PopupBorder.MinHeight = Math.Max(0, MinHeight - verticalSpace);
        else
            PopupBorder.MinHeight = 0;

        if (!double.IsNaN(Height) && Height > 0)
            PopupBorder.Height = Math.Max(0, Height - verticalSpace);
        else
            PopupBorder.Height = double.NaN;
    }

    #region Properties

    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public UIElement PlacementTarget { get => (UIElement)GetValue(PlacementTargetProperty); set => SetValue(PlacementTargetProperty, value); }
    public PlacementMode Placement { get => (PlacementMode)GetValue(PlacementProperty); set => SetValue(PlacementProperty, value); }
    public bool StaysOpen { get => (bool)GetValue(StaysOpenProperty); set => SetValue(StaysOpenProperty, value); }
    public CustomPopupPlacementCallback CustomPopupPlacementCallback
    {
        get => (CustomPopupPlacementCallback)GetValue(CustomPopupPlacementCallbackProperty);
        set => SetValue(CustomPopupPlacementCallbackProperty, value);
    }

    /// <summary>
    /// Offers two positions, which the Popup tries in order: centred horizontally below the target,
    /// then centred above it. With a 100 by 30 target, a 60 by 40 popup and zero offset, x = (100 −
    /// 60) × 0.5 = 20, giving (20, 30) below and (20, −40) above. The offset's Y is added to both
    /// positions.
    /// </summary>
    private static CustomPopupPlacement[] DefaultPlacementCallback(Size popupSize, Size targetSize, Point offset)
    {
        double x = (targetSize.Width - popupSize.Width) * 0.5 + offset.X;
        double downY = targetSize.Height + offset.Y;
        CustomPopupPlacement belowPlacement = new(new Point(x, downY), PopupPrimaryAxis.Vertical);
        CustomPopupPlacement abovePlacement = new(new Point(x, -popupSize.Height + offset.Y), PopupPrimaryAxis.Vertical);
        return [belowPlacement, abovePlacement];
    }
    public double HorizontalOffset { get => (double)GetValue(HorizontalOffsetProperty); set => SetValue(HorizontalOffsetProperty, value); }
    public double VerticalOffset { get => (double)GetValue(VerticalOffsetProperty); set => SetValue(VerticalOffsetProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public double ShadowDepth { get => (double)GetValue(ShadowDepthProperty); set => SetValue(ShadowDepthProperty, value); }
    public double ShadowBlurRadius { get => (double)GetValue(ShadowBlurRadiusProperty); set => SetValue(ShadowBlurRadiusProperty, value); }
    public double ShadowOpacity { get => (double)GetValue(ShadowOpacityProperty); set => SetValue(ShadowOpacityProperty, value); }
    public double ShadowDirection { get => (double)GetValue(ShadowDirectionProperty); set => SetValue(ShadowDirectionProperty, value); }
    public object PopupContent { get => GetValue(PopupContentProperty); set => SetValue(PopupContentProperty, value); }
    public bool MatchTargetWidth { get => (bool)GetValue(MatchTargetWidthProperty); set => SetValue(MatchTargetWidthProperty, value); }
    public double SlideX { get => (double)GetValue(SlideXProperty); set => SetValue(SlideXProperty, value); }
    public double SlideY { get => (double)GetValue(SlideYProperty); set => SetValue(SlideYProperty, value); }
    public bool IsResizable { get => (bool)GetValue(IsResizableProperty); set => SetValue(IsResizableProperty, value); }
    public double ScalingDepth { get => (double)GetValue(ScalingDepthProperty); set => SetValue(ScalingDepthProperty, value); }
    public double DropHeight { get => (double)GetValue(DropHeightProperty); set => SetValue(DropHeightProperty, value); }
    public bool IgnoreOutsideClicks { get => (bool)GetValue(IgnoreOutsideClicksProperty); set => SetValue(IgnoreOutsideClicksProperty, value); }
    private static void OnIgnoreOutsideClicksChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only an open popup needs re-hooking; otherwise the new value is read when
        // HookOutsideClick next runs. Setting the inner popup's StaysOpen when either flag is true
        // stops the inner Popup from closing itself on outside clicks while they are ignored.
        if (d is RoundedPopup popup && popup.IsOpen)
        {
            // Re-hook: internal popup's StaysOpen must also respect the flag
            popup.InternalPopup.StaysOpen = popup.StaysOpen || (bool)e.NewValue;
            // Unhooking before hooking keeps OnMouseDownOutside from being registered twice;
            // turning the flag on also releases PopupBorder's capture, since HookOutsideClick then
            // returns without capturing.
            popup.UnhookOutsideClick();
            popup.HookOutsideClick();
        }
    }

    #endregion

    #region Resizing Logic
    /// <summary>
    /// Drag deltas are added to PopupBorder's Width and Height, and NaN plus any number stays NaN,
    /// so an auto-sized border first has its current rendered size set as an explicit value; after
    /// the first drag, it no longer sizes to its content.
    /// </summary>
    private void InitializePopupBorderSize()
    {
        if (double.IsNaN(PopupBorder.Width))
        {
            PopupBorder.Width = PopupBorder.ActualWidth;
        }
        if (double.IsNaN(PopupBorder.Height))
        {
            PopupBorder.Height = PopupBorder.ActualHeight;
        }
    }

    private void PART_RightThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        InitializePopupBorderSize();
        // Width is clamped only from below, by the border's MinWidth; a drag of −500 on a 200-wide
        // border with MinWidth 120 leaves it at 120.
        PopupBorder.Width = Math.Max(PopupBorder.MinWidth, PopupBorder.Width + e.HorizontalChange);
    }

    private void PART_BottomThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        InitializePopupBorderSize();
        // Height is clamped to MinHeight and, when finite, to MaxHeight; from 200 with MaxHeight
        // 284, a drag of +150 gives 350, then 284.
        double newHeight = PopupBorder.Height + e.VerticalChange;
        newHeight = Math.Max(PopupBorder.MinHeight, newHeight); // respect minimum
        if (!double.IsPositiveInfinity(PopupBorder.MaxHeight))
        {
            newHeight = Math.Min(PopupBorder.MaxHeight, newHeight); // respect maximum if applicable
        }
        PopupBorder.Height = newHeight;
    }

    /// <summary>
    /// Applies the right-thumb rule to width and the bottom-thumb rule to height in one drag.
    /// </summary>
    private void PART_CornerThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        InitializePopupBorderSize();
        PopupBorder.Width = Math.Max(PopupBorder.MinWidth, PopupBorder.Width + e.HorizontalChange);
        double newHeight = PopupBorder.Height + e.VerticalChange;
        newHeight = Math.Max(PopupBorder.MinHeight, newHeight); // respect minimum
        if (!double.IsPositiveInfinity(PopupBorder.MaxHeight))
        {
            newHeight = Math.Min(PopupBorder.MaxHeight, newHeight); // respect maximum if applicable
        }
        PopupBorder.Height = newHeight;
    }
    #endregion
}

#endregion

#region RoundedPopupBody

/// <summary>Popup content wrapper that adds rounded corners and a configurable drop shadow.</summary>
public class RoundedPopupBody : ContentControl
{
    /// <summary>Corner radius applied to the background border.</summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(RoundedPopupBody), new PropertyMetadata(new CornerRadius(4)));
    /// <summary>Distance from the popup to the drop shadow.</summary>
    public static readonly DependencyProperty ShadowDepthProperty = DependencyProperty.Register(nameof(ShadowDepth), typeof(double), typeof(RoundedPopupBody), new PropertyMetadata((double)3));
    /// <summary>Blur radius of the drop shadow.</summary>
    public static readonly DependencyProperty ShadowBlurRadiusProperty = DependencyProperty.Register(nameof(ShadowBlurRadius), typeof(double), typeof(RoundedPopupBody), new PropertyMetadata((double)6));
    /// <summary>Opacity of the drop shadow (0-1).</summary>
    public static readonly DependencyProperty ShadowOpacityProperty = DependencyProperty.Register(nameof(ShadowOpacity), typeof(double), typeof(RoundedPopupBody), new PropertyMetadata(0.5));
    /// <summary>Direction of the drop shadow in degrees.</summary>
    public static readonly DependencyProperty ShadowDirectionProperty = DependencyProperty.Register(nameof(ShadowDirection), typeof(double), typeof(RoundedPopupBody), new PropertyMetadata((double)300));

    /// <summary>
    /// Points the default style key at this type, so a style keyed to RoundedPopupBody in the theme
    /// resources supplies its template; its shadow defaults (depth 3, opacity 0.5) differ from
    /// RoundedPopup's (4, 0.4).
    /// </summary>
    static RoundedPopupBody() => DefaultStyleKeyProperty.OverrideMetadata(typeof(RoundedPopupBody), new FrameworkPropertyMetadata(typeof(RoundedPopupBody)));

    /// <summary>Corner radius applied to the background border.</summary>
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    /// <summary>Distance from the popup to the drop shadow.</summary>
    public double ShadowDepth { get => (double)GetValue(ShadowDepthProperty); set => SetValue(ShadowDepthProperty, value); }
    /// <summary>Blur radius of the drop shadow.</summary>
    public double ShadowBlurRadius { get => (double)GetValue(ShadowBlurRadiusProperty); set => SetValue(ShadowBlurRadiusProperty, value); }
    /// <summary>Opacity of the drop shadow (0-1).</summary>
    public double ShadowOpacity { get => (double)GetValue(ShadowOpacityProperty); set => SetValue(ShadowOpacityProperty, value); }
    /// <summary>Direction of the drop shadow in degrees.</summary>
    public double ShadowDirection { get => (double)GetValue(ShadowDirectionProperty); set => SetValue(ShadowDirectionProperty, value); }
}

#endregion
