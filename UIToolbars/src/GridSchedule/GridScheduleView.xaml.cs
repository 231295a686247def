/*
 * Connects a schedule grid to its GridScheduleViewModel, which is taken from DataContext each time
 * and skipped when absent. Key presses from the host window, committed cell edits and row
 * selections are passed to the view model, and some text columns get spell checking while being
 * edited. An export button opens a popup whose CSV and PDF entries ask for a file path and hand it
 * to the view model. The host window's key handler is attached on Loaded and removed on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DomainData.Schedule;
using Microsoft.Win32;
using UITheme.SpellCheck;

namespace UIToolbars.GridSchedule
{
    public partial class GridScheduleView : UserControl
    {
        /// <summary>
        /// Set when the export popup closes and cleared on a later dispatcher pass, so a click
        /// handled in between does not reopen the popup.
        /// </summary>
        private bool _exportPopupJustClosed;
        /// <summary>
        /// Window whose KeyDown is currently subscribed, kept so Unloaded can detach from that same
        /// window.
        /// </summary>
        private Window? _hostWindow;

        public GridScheduleView()
        {
            InitializeComponent();
            Loaded += GridScheduleView_Loaded;
            Unloaded += GridScheduleView_Unloaded;
        }

        private void GridScheduleView_Loaded(object sender, RoutedEventArgs e)
        {
            Window win = Window.GetWindow(this);
            if (win != null)
            {
                // Removing before adding keeps one subscription if Loaded fires again for the same
                // window.
                win.KeyDown -= Window_PreviewKeyDown;
                win.KeyDown += Window_PreviewKeyDown;
                _hostWindow = win;
            }
        }

        private void GridScheduleView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.KeyDown -= Window_PreviewKeyDown;
                _hostWindow = null;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key presses are ignored while this view is unloaded.
            if (IsLoaded)
            {
                if (DataContext is GridScheduleViewModel viewModel)
                {
                    // Each modifier test is an exact match, so Ctrl+Shift reports all three flags
                    // as false. The key name comes from Key.ToString, such as "Delete", and the
                    // view model's return value decides whether the key counts as handled.
                    e.Handled =
                    viewModel.PreviewKeyDown(e.Key.ToString(),
                    Keyboard.Modifiers == ModifierKeys.Shift,
                    Keyboard.Modifiers == ModifierKeys.Control,
                    Keyboard.Modifiers == ModifierKeys.Alt);
                }
            }
        }

        private void DataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            string? header = e.Column.Header?.ToString();
            // Only columns whose header text is exactly "Label" or "Detail" get spell checking,
            // and only when their editor is a TextBox.
            if (header == "Label" || header == "Detail")
            {
                if (e.EditingElement is TextBox textBox)
                {
                    SpellCheckHelper.RegisterTextBox(textBox);
                }
            }
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (DataContext is GridScheduleViewModel vm)
            {
                if (e.Row.Item is GridData rowData)
                {
                    // A cancelled edit is not passed to the view model.
                    if (e.EditAction == DataGridEditAction.Commit)
                    {
                        vm.ApplyEdit(rowData);
                    }
                }
            }
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is GridScheduleViewModel vm)
            {
                if (sender is DataGrid dataGrid)
                {
                    // A cleared selection leaves SelectedItem null, so SelectRow is not called.
                    if (dataGrid.SelectedItem is GridData selectedItem)
                    {
                        vm.SelectRow(selectedItem);
                    }
                }
            }
        }

        private void ExportPopup_Closed(object sender, EventArgs e)
        {
            _exportPopupJustClosed = true;
            // Background priority runs after pending input, so a queued click still sees the flag
            // set.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _exportPopupJustClosed = false;
            }));
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not GridScheduleViewModel)
            {
                return;
            }

            if (_exportPopupJustClosed)
            {
                return;
            }

            ExportPopup.IsOpen = true;
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // The popup is closed before the modal dialog opens, and nothing is written unless the
            // dialog returns true.
            ExportPopup.IsOpen = false;
            SaveFileDialog dlg = new()
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                if (DataContext is GridScheduleViewModel vm)
                {
                    vm.WriteTableToCSV(dlg.FileName);
                }
            }
        }

        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            ExportPopup.IsOpen = false;
            SaveFileDialog dlg = new()
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                if (DataContext is GridScheduleViewModel vm)
                {
                    vm.WriteTableToPDF(dlg.FileName);
                }
            }
        }
    }
}
