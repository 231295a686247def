/*
 * Sets custom placement callbacks on the side button bar's four popups and keeps the settings,
 * help and notices popups mutually exclusive, so opening one closes the other two. Once the bar is
 * loaded, it registers named elements with a tutorial anchor registry resolved from the container
 * and ignores any failure while doing so.
 */
using Prism.Events;
using System.Windows.Controls.Primitives;
using UICore.Events;
using UICore.Tutorial;
using UITheme.Controls;
using Prism.Ioc;
using System.Windows;


namespace UIToolbars.SideBarButtons
{
  /// <summary>
  /// Interaction logic for ButtonBar.xaml
  /// </summary>
  public partial class ButtonBar
  {
    public ButtonBar()
    {
      InitializeComponent();
      // Set in the constructor so the callbacks are in place before any popup first opens; the
      // import popup uses a different placement from the other three.
      ImportPopup.CustomPopupPlacementCallback = PopupCustomLocation.PlacePopup;
      NoticesPopup.CustomPopupPlacementCallback = PopupCustomLocation.PlacePopupLeftBottomAligned;
      SettingsPopup.CustomPopupPlacementCallback = PopupCustomLocation.PlacePopupLeftBottomAligned;
      HelpPopup.CustomPopupPlacementCallback = PopupCustomLocation.PlacePopupLeftBottomAligned;

      Loaded += ButtonBar_Loaded;
    }

    private void ButtonBar_Loaded(object sender, RoutedEventArgs e)
    {
      // Any exception from resolving the registry or from registering is swallowed, so the bar
      // keeps working without anchors.
      try
      {
        var registry = ContainerLocator.Container.Resolve<ITutorialAnchorRegistry>();
        // Each string key pairs one element with a name in the registry; registration waits for
        // Loaded rather than running in the constructor.
        registry.Register("ButtonBar", mainBorder);
        registry.Register("ProductSchedule", ScheduleButton);
        registry.Register("Revit", ReturnToRevitButton);
        registry.Register("Help", HelpButton);
      }
      catch { }
    }

    /// <summary>
    /// Import only opens its popup, never toggles it, and leaves the other popups as they are.
    /// </summary>
    private void btnImport_Click(object sender, RoutedEventArgs e) => ImportPopup.IsOpen = true;

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
      // The popup is toggled, and the other two are closed only when this one ends up open, so
      // closing it leaves the others unchanged.
      SettingsPopup.IsOpen = !SettingsPopup.IsOpen;
      if(SettingsPopup.IsOpen)
      {
        NoticesPopup.IsOpen = false;
        HelpPopup.IsOpen = false;
      }
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
      HelpPopup.IsOpen = !HelpPopup.IsOpen;
      if(HelpPopup.IsOpen)
      {
        NoticesPopup.IsOpen = false;
        SettingsPopup.IsOpen = false;
      }
    }

    private void NoticesButton_Click(object sender, RoutedEventArgs e)
    {
      NoticesPopup.IsOpen = !NoticesPopup.IsOpen;
      if(NoticesPopup.IsOpen)
      {
        SettingsPopup.IsOpen = false;
        HelpPopup.IsOpen = false;
      }
    }

  }
}
