/*
 * Code-behind for a schedule view that passes grid selection, window key presses and export
 * choices to a PowerViewModel held in DataContext; each handler does nothing when DataContext
 * holds another type. Once the view is loaded, it hooks the parent window's KeyDown, so keys reach
 * the view model even when focus is elsewhere in the window. Export goes through a popup: the
 * button opens it, and each menu entry closes it, asks for a file name, then calls the matching
 * write method.
 */
using DomainData.Schedule;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using UIToolbars.PowerDensity;

namespace UIToolbars.PowerDensity
{
    /// <summary>
    /// Interaction logic for PowerSchedule.xaml
    /// </summary>
    public partial class PowerSchedule
    {
        /// <summary>
        /// Set while the export popup is closing and cleared on the next idle dispatcher pass, so a
        /// button click that arrives in that interval does not reopen the popup.
        /// </summary>
        private bool _exportPopupJustClosed;

        public PowerSchedule()
        {
            InitializeComponent();
            this.Loaded += PowerScheduleView_Loaded;
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is PowerViewModel vm)
            {
                var list = sender as DataGrid;
                if (list?.SelectedItem is PowerData row)
                    vm.SelectRow(row);
            }
        }

        private void PowerScheduleView_Loaded(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
                parentWindow.KeyDown += Window_PreviewKeyDown;
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Each flag is true only when that modifier is held alone, so Ctrl+Shift gives false
            // for both. The view model's return value decides whether the key counts as handled.
            if (IsLoaded && this.DataContext is PowerViewModel vm)
                e.Handled = vm.PreviewKeyDown(e.Key.ToString(),
                    System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift,
                    System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control,
                    System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt);
        }

        private void ExportPopup_Closed(object sender, EventArgs e)
        {
            _exportPopupJustClosed = true;
            Dispatcher.BeginInvoke(new Action(() => _exportPopupJustClosed = false), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not PowerViewModel)
                return;
            if (_exportPopupJustClosed)
                return;
            ExportPopup.IsOpen = true;
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            ExportPopup.IsOpen = false;
            var dlg = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
            };
            // Cancelling the dialog writes nothing.
            if (dlg.ShowDialog() == true && DataContext is PowerViewModel vm)
                vm.WriteTableToCSV(dlg.FileName);
        }

        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            ExportPopup.IsOpen = false;
            var dlg = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true && DataContext is PowerViewModel vm)
                vm.WriteTableToPDF(dlg.FileName);
        }
    }
}
