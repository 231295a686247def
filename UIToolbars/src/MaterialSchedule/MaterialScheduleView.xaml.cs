/*
 * Code-behind for the material grid that routes window key presses, grid edits, selection and
 * colour-button changes to the MaterialScheduleViewModel found through DataContext. It follows the
 * view model's ScrollIntoViewRequested event across DataContext changes to scroll to and select a
 * row. Key handling attaches to the hosting window's KeyDown while the view is loaded and detaches
 * on unload. BeginningEdit cancels edits on Transmittance and Label cells that the row does not
 * allow, and committed cell edits are passed to ApplyEdit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using UITheme.SpellCheck;

namespace UIToolbars.MaterialSchedule;

/// <summary>
/// DataGrid view of the project's materials.
///
/// <para>
/// Rows have PropertyChanged-driven editable cells: Transmittance is editable on
/// user-defined materials or where it is already above zero, Label only on user-defined materials.
/// </para>
/// </summary>
public partial class MaterialScheduleView : UserControl
{
    public MaterialScheduleView()
    {
        InitializeComponent();
        Loaded += MaterialScheduleView_Loaded;
        Unloaded += MaterialScheduleView_Unloaded;
        // DataContextChanged covers later assignments of the view model; the check below only
        // catches one that is already present when the constructor runs.
        DataContextChanged += MaterialScheduleView_DataContextChanged;

        // Wire up Scroll to selected
        if (DataContext is MaterialScheduleViewModel vm) vm.ScrollIntoViewRequested += ScrollToItem;
    }

    private void MaterialScheduleView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Wire up Scroll to selected
        if (e.OldValue is MaterialScheduleViewModel oldVm)
            oldVm.ScrollIntoViewRequested -= ScrollToItem;

        if (e.NewValue is MaterialScheduleViewModel vm)
        {
            vm.ScrollIntoViewRequested -= ScrollToItem; // unsubscribe first — prevents double-registration if DataContext is re-assigned
            vm.ScrollIntoViewRequested += ScrollToItem;
        }
    }

    private void MaterialScheduleView_Loaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Detaching from the previously stored window first keeps a single subscription if Loaded
        // fires again before Unloaded.
        if (_keyWindow != null) _keyWindow.KeyDown -= Window_PreviewKeyDown;
        _keyWindow = window;
        // GetWindow returns null when the view is not inside a Window, and then no key handler is
        // attached.
        if (window != null) window.KeyDown += Window_PreviewKeyDown;
    }

    private Window? _keyWindow;

    private void MaterialScheduleView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_keyWindow != null) _keyWindow.KeyDown -= Window_PreviewKeyDown;
        _keyWindow = null;
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The window outlives this view, so key events are ignored
        // while the view is not loaded.
        if (!this.IsLoaded) return;
        // Modifier flags use exact equality, so Ctrl+Shift sets neither Shift nor Control; the
        // view model's return value decides whether the key is marked handled.
        if (DataContext is MaterialScheduleViewModel vm)
            e.Handled = vm.PreviewKeyDown(
                e.Key.ToString(),
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift,
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control,
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt
                );
    }

    private void ScrollToItem(MaterialData item)
    {
        // The item is first brought into view and then made the selected row.
        materialGrid.ScrollIntoView(item);
        materialGrid.SelectedItem = item;
    }

    // Registers the Label column's editing TextBox with the SpellCheckHelper.
    private void DataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // This is an exact header match, so a header differing in case or wording gets no
        // spell-check registration, unlike the case-insensitive test in BeginningEdit.
        if (e.Column.Header?.ToString() == "Label")
            if (e.EditingElement is TextBox tb)
                SpellCheckHelper.RegisterTextBox(tb);
    }

    private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Only committed edits reach ApplyEdit; a cancelled edit, such as one abandoned with
        // Escape, is ignored.
        if (DataContext is MaterialScheduleViewModel vm)
            if (e.Row.Item is MaterialData m && e.EditAction == DataGridEditAction.Commit)
                vm.ApplyEdit(m);
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-material selection leaves LastSelected unchanged, so clearing the
        // selection keeps the previous row.
        if (DataContext is MaterialScheduleViewModel vm && sender is DataGrid grid && grid.SelectedItem is MaterialData material)
            vm.LastSelected = material;
    }

    private void MaterialColorChanged(object sender, RoutedPropertyChangedEventArgs<Color> e)
    {
        // The colour button's DataContext is its row, so the new colour is written to that row's
        // MaterialData, which raises PropertyChanged for Color.
        if (DataContext is MaterialScheduleViewModel vm && sender is UITheme.Controls.ColorButton cb
            && cb.DataContext is MaterialData md)
            md.Color = e.NewValue;
    }



    private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        var header = e.Column.Header.ToString();
        if (e.Row.Item is MaterialData md && header != null)
        {
            // The header test is a case-insensitive substring match, so e.g. "Transmittance (%)"
            // matches "transmit"; setting Cancel keeps the cell out of edit mode for this attempt.
            if (header.Contains("transmit", StringComparison.OrdinalIgnoreCase) && !md.CanEditTransmittance)
            {
                e.Cancel = true;
                return;
            }
            // Label cells open for editing only on user-defined rows.
            if (header.Contains("label", StringComparison.OrdinalIgnoreCase) && !md.UserDefined)
            {
                e.Cancel = true;
            }
        }
    }
}
