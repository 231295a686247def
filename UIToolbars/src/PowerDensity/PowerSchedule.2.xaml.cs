/*
 * Code-behind for the power schedule grid, passing grid selection, key presses and CSV export on
 * to the PowerViewModel found in DataContext. If DataContext is not a PowerViewModel, each handler
 * does nothing. Key handling is hooked onto the host window once the control has loaded, so keys
 * pressed anywhere in that window reach the view model.
 */
using UITheme.Controls;
using Winform = System.Windows.Forms;
using UIToolbars.ProductSchedule;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using DomainData.Schedule;

namespace UIToolbars.PowerDensity
{
    /// <summary>
    /// Interaction logic for PowerSchedule.xaml
    /// </summary>
    public partial class PowerSchedule : UserControl
    {
        public PowerSchedule()
        {
            InitializeComponent();
            // The window can only be found after the control is in the visual tree, so hooking
            // keys waits for Loaded.
            Loaded += PowerScheduleView_Loaded;
            
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is PowerViewModel model)
            {
                if (sender is DataGrid grid && grid.SelectedItem is PowerData selected)
                {
                    model.SelectRow(selected);
                }
            }
        }
        private void PowerScheduleView_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // The handler goes on the window's KeyDown event, so it sees keys after focused
                // elements have had their turn.
                window.KeyDown += Window_PreviewKeyDown;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The subscription stays on the window, so presses that arrive while this control is
            // unloaded are ignored here.
            if (IsLoaded)
            {
                if (DataContext is PowerViewModel model)
                {
                    // Each flag uses equality, so it is true only when that modifier is the sole
                    // one held. With Shift+Ctrl held, all three flags are false.
                    bool handled = model.PreviewKeyDown(e.Key.ToString(), (Keyboard.Modifiers == ModifierKeys.Shift),
                                                                            (Keyboard.Modifiers == ModifierKeys.Control),
                                                                            (Keyboard.Modifiers == ModifierKeys.Alt));
                    e.Handled = handled;
                }
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // The export runs only when the user confirms a file name. The view model then
            // replaces the extension with csv.
            var dialog = new SaveFileDialog();
            if (dialog.ShowDialog() == true)
            {
                if (DataContext is PowerViewModel model)
                    model.WriteTableToCSV(dialog.FileName);
            }
        }

    }
}
