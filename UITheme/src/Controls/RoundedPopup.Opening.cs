using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace UITheme.Controls;

// The inner Popup's Opened and Closed handlers, which RoundedPopup.xaml names: opening wires the
// outside-click and target-size handling, applies the size constraints, slides the body in from
// (SlideX, SlideY) and raises Opened; closing undoes the wiring and raises Closed.
public partial class RoundedPopup
{
    private void InternalPopup_Opened(object sender, EventArgs e)
    {
        // With IgnoreOutsideClicks the inner popup must not close itself on outside presses either.
        InternalPopup.StaysOpen = StaysOpen || IgnoreOutsideClicks;
        UnhookOutsideClick();
        HookOutsideClick();
        UnhookTargetSizeChanged();
        HookTargetSizeChanged();
        ApplyTargetWidth();
        ApplyHeightConstraints();

        if (SlideX != 0 || SlideY != 0)
        {
            var slide = new TranslateTransform(SlideX, SlideY);
            PopupBorder.RenderTransform = slide;
            var duration = new Duration(TimeSpan.FromMilliseconds(150));
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(SlideX, 0, duration) { EasingFunction = ease });
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(SlideY, 0, duration) { EasingFunction = ease });
        }

        RaiseEvent(new RoutedEventArgs(OpenedEvent, this));
    }

    private void InternalPopup_Closed(object sender, EventArgs e)
    {
        UnhookOutsideClick();
        UnhookTargetSizeChanged();
        // The inner popup closes itself on outside presses; IsOpen follows it.
        if (IsOpen) SetCurrentValue(IsOpenProperty, false);
        RaiseEvent(new RoutedEventArgs(ClosedEvent, this));
    }
}
