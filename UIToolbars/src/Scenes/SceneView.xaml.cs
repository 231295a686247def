/*
 * Copies each DataGrid's multi-row selection into the SceneViewModel and, after loading, forwards
 * the hosting window's key presses to the view model, which decides whether they are handled.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UIToolbars.Scenes;

public partial class SceneView : UserControl
{
    public SceneView()
    {
        InitializeComponent();
        // Window.GetWindow needs the control inside a window, so hooking waits for Loaded.
        Loaded += SceneView_Loaded;

        LumsDataGrid.SelectionChanged += (s, e) =>
        {
            if (DataContext is SceneViewModel vm)
                vm.SelectedLums = LumsDataGrid.SelectedItems.Cast<LumInfo>().ToList();
        };
        GridsDataGrid.SelectionChanged += (s, e) =>
        {
            if (DataContext is SceneViewModel vm)
                vm.SelectedGrids = GridsDataGrid.SelectedItems.Cast<GridInfo>().ToList();
        };
    }

    private void SceneView_Loaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window != null)
            window.KeyDown += Window_PreviewKeyDown;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsLoaded == false) return;
        if (DataContext is not SceneViewModel vm) return;
        // Each flag is true only when that modifier is held alone, so Shift+Control passes all
        // three as false.
        e.Handled = vm.PreviewKeyDown(e.Key.ToString(),
            Keyboard.Modifiers == ModifierKeys.Shift,
            Keyboard.Modifiers == ModifierKeys.Control,
            Keyboard.Modifiers == ModifierKeys.Alt);
    }
}
