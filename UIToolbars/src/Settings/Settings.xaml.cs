/*
 * Code-behind for the settings view; clicking the hotkey-customization control runs
 * RoundedPopup.ClosePopupCommand targeted at the clicked element.
 */
using System.Windows.Controls;
using UICore;
using UITheme.Controls;

namespace UIToolbars.Settings
{
    public partial class Settings : UserControl
    {
        public Settings()
        {
            InitializeComponent();
        }

        private void OnCustomizeHotkeysClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            RoundedPopup.ClosePopupCommand.Execute(null, (System.Windows.IInputElement)sender);
        }
    }
}
