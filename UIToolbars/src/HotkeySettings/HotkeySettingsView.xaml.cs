using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UIToolbars.HotkeySettings;

/// <summary>
/// Interaction logic for HotkeySettingsView.xaml.
/// </summary>
public partial class HotkeySettingsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="HotkeySettingsView"/> class.
    /// </summary>
    public HotkeySettingsView()
    {
        InitializeComponent();
    }

    private void HotkeyGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not HotkeySettingsViewModel vm || vm.SelectedRow is null)
            return;

        // When Alt is held, WPF routes the key through SystemKey (e.Key is Key.System).
        // Unwrap it so we see the actual non-modifier key the user pressed.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Modifier state is read from the keyboard rather than from e, so both left and right keys
        // count; pressing a modifier alone is also passed on as the key.
        bool shift = Keyboard.IsKeyDown(Key.LeftShift) ||
                    Keyboard.IsKeyDown(Key.RightShift);
        bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) ||
                    Keyboard.IsKeyDown(Key.RightCtrl);
        bool alt = Keyboard.IsKeyDown(Key.LeftAlt) ||
                    Keyboard.IsKeyDown(Key.RightAlt);

        vm.CaptureHotKey(key.ToString(), shift, ctrl, alt);
        // Marking the event handled stops the grid from using the keystroke for navigation or
        // editing while a row is selected.
        e.Handled = true;
    }
}
