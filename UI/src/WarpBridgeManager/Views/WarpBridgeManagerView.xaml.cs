/*
 * Main window that takes its view model as DataContext and forwards the window's Loaded and
 * Closing events to the view model's LoadedCommand and ClosingCommand.
 */
using System.Windows;
using UI.VisualLighting.Features.WarpBridgeManager;

#nullable disable
namespace WarpBridgeManager.Views
{
  public sealed partial class WarpBridgeManagerView : Window
  {
    public WarpBridgeManagerView(WarpBridgeManagerViewModel viewModel)
    {
      // Assigned before InitializeComponent, so bindings already find the view model when the XAML
      // is loaded.
      DataContext = viewModel;
      InitializeComponent();
    }

    private void WarpBridgeManagerView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Lifecycle cleanup when window closes
      if (DataContext is WarpBridgeManagerViewModel vm)
      {
        // A null command, or one whose CanExecute is false, is skipped; closing itself is never
        // cancelled here.
        if (vm.ClosingCommand?.CanExecute(null) == true)
        {
          vm.ClosingCommand.Execute(null);
        }
      }
    }

    private void WarpBridgeManagerView_Loaded(object sender, RoutedEventArgs e)
    {
      // Lifecycle init when window loaded
      if (DataContext is WarpBridgeManagerViewModel vm)
      {
        if (vm.LoadedCommand?.CanExecute(null) == true)
        {
          vm.LoadedCommand.Execute(null);
        }
      }
    }
  }
}
