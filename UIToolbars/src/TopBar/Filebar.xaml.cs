namespace UIToolbars.TopBar;

/// <summary>
///     UI Logic for filebar.xaml
/// </summary>
public partial class FileBar
{
    /// <summary>
    /// Builds the controls declared in Filebar.xaml; members defined there are null until this
    /// call.
    /// </summary>
    public FileBar()
    {
        InitializeComponent();
    }
}
