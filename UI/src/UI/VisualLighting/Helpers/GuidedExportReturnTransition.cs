using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// Coming back to a page from the guided export: its content is held hidden until layout has
/// settled, then faded in, so the user does not see it rebuild.
/// </summary>
public static class GuidedExportReturnTransition
{
    private static readonly Duration RevealDuration = new(TimeSpan.FromMilliseconds(200));

    public static void DeferContentReveal(FrameworkElement content)
    {
        content.Opacity = 0;
        content.Dispatcher.BeginInvoke(new Action(() =>
        {
            var fade = new DoubleAnimation(0, 1, RevealDuration) { FillBehavior = FillBehavior.Stop };
            fade.Completed += (_, _) => content.Opacity = 1;
            content.BeginAnimation(UIElement.OpacityProperty, fade);
        }), DispatcherPriority.ContextIdle);
    }
}
