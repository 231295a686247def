/*
 * Code-behind for the notification panel that forwards user input to the NotificationViewModel
 * found through DataContext. Enter runs HideFeedback, the panel becoming visible calls
 * NoticesSeen, and an image button removes the NoticeBody it is bound to.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using UITheme.Controls;

namespace UIToolbars.Notifications;

/// <summary>
/// Notification panel showing notices and a dismissible feedback prompt.
/// <c>Enter</c> hides the feedback prompt; notification management is in <see cref="NotificationViewModel"/>.
/// </summary>
public partial class NotificationView : UserControl
{
    public NotificationView()
    {
        InitializeComponent();
        IsVisibleChanged += NotificationView_IsVisibleChanged;
        PreviewKeyDown += NotificationView_PreviewKeyDown;
    }

    private void NotificationView_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so Enter pressed in any child control of the panel also hides
        // the prompt; the key is not marked handled.
        if (e.Key == Key.Enter){
            if (DataContext is NotificationViewModel vm)
                vm.HideFeedback.Execute();
        }
    }

    private void NotificationView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible calls NoticesSeen; hiding the panel does nothing.
        if (e.NewValue is true && DataContext is NotificationViewModel vm)
            vm.NoticesSeen();
    }

    private void ImageButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NotificationViewModel vm)
            return;
        if (sender is ImageButton ib && ib.DataContext is NoticeBody notice)
            vm.RemoveNotice(notice);
    }
}
