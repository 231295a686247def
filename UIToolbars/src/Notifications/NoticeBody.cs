using System.Windows;

namespace UIToolbars.Notifications;

/// <summary>
/// Display item for one notification entry in <see cref="NotificationView"/>.
/// <see cref="ShowAction1"/> and <see cref="ShowAction2"/> control which action buttons are visible.
/// </summary>
public class NoticeBody
{
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string? Action1Text { get; set; }
    public string? Action2Text { get; set; }
    /// <summary>
    /// Action rows stay hidden unless whoever builds the notice sets them Visible along with the
    /// text.
    /// </summary>
    public Visibility ShowAction1 { get; set; } = Visibility.Collapsed;
    public Visibility ShowAction2 { get; set; } = Visibility.Collapsed;
}
