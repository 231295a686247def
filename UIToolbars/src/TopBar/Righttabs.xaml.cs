namespace UIToolbars.TopBar;

/// <summary>
///     UI Logic for righttabs.xaml
/// </summary>
public partial class RightTabs
{
    /// <summary>
    /// Builds the controls declared in Righttabs.xaml; members defined there are null until this
    /// call.
    /// </summary>
    public RightTabs()
    {
        InitializeComponent();
    }
}
