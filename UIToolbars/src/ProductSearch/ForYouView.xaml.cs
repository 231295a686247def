/*
 * Code-behind for a view whose buttons each carry a PanelItem as DataContext. A click hands that
 * item to the WebSearchPanelViewModel in the control's DataContext and awaits the result.
 */
using System.Windows;
using System.Windows.Controls;
using UIToolbars.ProductSearch.SearchPanel;

namespace UIToolbars.ProductSearch;

/// <summary>
/// Interaction logic for ForYouView.xaml
/// </summary>
public partial class ForYouView : UserControl
{
    public ForYouView()
    {
        InitializeComponent();
    }

    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WebSearchPanelViewModel viewModel &&
            sender is Button button &&
            button.DataContext is PanelItem panelItem)
        {
            await viewModel.PanelItemSelected(panelItem);
        }
    }
}
