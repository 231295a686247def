/*
 * Code-behind that forwards grid events to a GridScheduleViewModel taken from DataContext: key
 * presses from the hosting window, committed cell edits, row selection and CSV export to a path
 * chosen in a save dialog. Each handler does nothing if DataContext is not that view model.
 */
using DomainData.Schedule;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UIToolbars.GridSchedule
{
    public partial class GridScheduleView : UserControl
    {
        public GridScheduleView()
        {
            InitializeComponent();
            Loaded += GridScheduleView_Loaded;
        }

        private void GridScheduleView_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Removing before adding keeps a single subscription if Loaded fires more than
                // once.
                window.KeyDown -= Window_PreviewKeyDown;
                window.KeyDown += Window_PreviewKeyDown;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The window subscription stays in place after unloading, so key presses are ignored
            // while this control is not loaded.
            if (IsLoaded)
            {
                // Modifiers are compared with ==, so each flag is true only when that key is held
                // alone; with Ctrl+Shift all three flags are false.
                if (DataContext is GridScheduleViewModel viewModel)
                    e.Handled = viewModel.PreviewKeyDown(
                        e.Key.ToString(),
                        Keyboard.Modifiers == ModifierKeys.Shift,
                        Keyboard.Modifiers == ModifierKeys.Control,
                        Keyboard.Modifiers == ModifierKeys.Alt);
            }
        }

        private void DataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            var header = e.Column.Header?.ToString();
            // Columns are matched by header text, so spell checking follows the header wording.
            if (header == "Label" || header == "Detail")
            {
                if (e.EditingElement is TextBox textBox)
                {
                    UITheme.SpellCheck.SpellCheckHelper.RegisterTextBox(textBox);
                }
            }
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits reach the view model; cancelled edits are dropped.
            if (DataContext is GridScheduleViewModel viewModel)
                if (e.Row.Item is GridData schedule && e.EditAction == DataGridEditAction.Commit)
                    viewModel.ApplyEdit(schedule);
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is GridScheduleViewModel viewModel)
                if (sender is DataGrid dataGrid)
                    if (dataGrid.SelectedItem is GridData selectedItem)
                        viewModel.SelectRow(selectedItem);
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            var fileChooser = new SaveFileDialog();
            // ShowDialog returns a nullable bool, and only true, meaning a file was chosen, starts
            // the export.
            if (fileChooser.ShowDialog() == true)
                if (DataContext is GridScheduleViewModel viewModel)
                    viewModel.WriteTableToCSV(fileChooser.FileName);
        }
    }
}
