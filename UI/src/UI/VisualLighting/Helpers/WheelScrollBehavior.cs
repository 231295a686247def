using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UI.VisualLighting.Helpers
{
    /// <summary>
    /// Attached-property behaviour that scrolls a <see cref="ScrollViewer"/> by a configurable
    /// number of pixels per mouse-wheel notch.
    /// Setting <c>Helpers:WheelScrollBehavior.PixelsPerNotch</c> on a ScrollViewer, or on an element
    /// that contains one, lets developers fine-tune the scroll speed as needed.
    /// </summary>
    public static class WheelScrollBehavior
    {
        /// <summary>
        /// Default 0 keeps normal scrolling, and any value of zero or below detaches the handler.
        /// </summary>
        public static readonly DependencyProperty PixelsPerNotchProperty =
            DependencyProperty.RegisterAttached(
                "PixelsPerNotch",
                typeof(double),
                typeof(WheelScrollBehavior),
                new PropertyMetadata(0.0, OnPixelsPerNotchChanged));

        public static double GetPixelsPerNotch(DependencyObject element)
            => (double)element.GetValue(PixelsPerNotchProperty);

        public static void SetPixelsPerNotch(DependencyObject element, double value)
            => element.SetValue(PixelsPerNotchProperty, value);

        private static void OnPixelsPerNotchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Non-FrameworkElement targets are ignored because the wheel event and visual search
            // need one.
            if (d is not FrameworkElement fe)
                return;

            // Always remove first to avoid duplicate handlers when the value is set more than once
            fe.PreviewMouseWheel -= OnPreviewMouseWheel;

            // Only attach when a positive value is provided; 0 (or absent) leaves default behaviour intact
            if (e.NewValue is double pixelsPerNotch && pixelsPerNotch > 0)
            {
                fe.PreviewMouseWheel += OnPreviewMouseWheel;
            }
        }

        private static void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            // An earlier handler may already have consumed this notch; scrolling again would
            // double the distance.
            if (e.Handled || sender is not FrameworkElement fe)
                return;

            // The attached property may be set on the ScrollViewer itself (sender == ScrollViewer)
            // or on a parent element (e.g. TabControl, ItemsControl) from which we search downward
            var scrollViewer = fe as ScrollViewer
                               ?? fe.FindVisualChild<ScrollViewer>();

            // Returning unhandled when nothing can scroll lets the wheel event reach outer
            // scrollable elements.
            if (scrollViewer is null || scrollViewer.ScrollableHeight <= 0)
                return;

            // Delta is conventionally multiples of 120 per physical wheel notch
            double notches = e.Delta / 120.0;
            // Wheel up gives a positive Delta, so subtracting moves toward the top. Example: Delta
            // 240 with 40 pixels per notch gives 2 notches and an offset 80 pixels lower. A
            // fractional Delta from a high-resolution wheel scrolls a fractional distance.
            double targetOffset = scrollViewer.VerticalOffset - (notches * GetPixelsPerNotch(fe));

            // Clamp to valid range
            if (targetOffset < 0)
                targetOffset = 0;
            else if (targetOffset > scrollViewer.ScrollableHeight)
                targetOffset = scrollViewer.ScrollableHeight;

            scrollViewer.ScrollToVerticalOffset(targetOffset);
            // Marking the tunnelling event handled stops the ScrollViewer's own wheel scrolling,
            // so the distance is applied only once.
            e.Handled = true;
        }
    }
}
