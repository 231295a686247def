/*
 * Lets a click inside the import view close the RoundedPopup that hosts it.
 */
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using UICore.Events;

namespace UIToolbars.Import
{
    /// <summary>
    /// Interaction logic for ImportView.xaml
    /// </summary>
    public partial class ImportView : UserControl
    {
        public ImportView()
        {
            InitializeComponent();
        }

        private void popup_Click(object sender, RoutedEventArgs e)
        {
            // Only the direct parent is checked, so a view nested deeper inside a popup leaves it
            // open.
            if (Parent is UITheme.Controls.RoundedPopup popup)
            {
                popup.IsOpen = false;
            }
        }
    }
}
