/*
 * Code-behind for a product filter bar that drives a ProductFilterViewModel. Panel buttons and
 * history menu entries feed selections or saved search text into it, and key presses and focus in
 * the search box run the search or show and hide the history panel. Another button opens its
 * sibling popup. Recommended series buttons are the exception, acting only when the DataContext is
 * a SearchOnlyViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using UIToolbars.ProductSearch.Filter;
using UIToolbars.ProductSearch.Search;

namespace UIToolbars.ProductSearch;

/// <summary>
/// Interaction logic for ProductFilterOnly.xaml
/// </summary>
public partial class ProductFilterOnly : UserControl
{
    public ProductFilterOnly()
    {
        InitializeComponent();
    }

    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductFilterViewModel viewModel &&
            sender is Button button &&
            button.DataContext is PanelItem panelItem)
        {
            await viewModel.PanelItemSelected(panelItem);
        }
    }

    private void OpenPopup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            if (button.Parent is StackPanel stackPanel)
            {
                // Assumes the button's parent StackPanel holds the Popup as its second child. If
                // that child is not a Popup, nothing opens.
                if (stackPanel.Children[1] is Popup popup)
                {
                    popup.PlacementTarget = button;
                    popup.IsOpen = true;
                }
            }
        }
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is ProductFilterViewModel viewModel)
        {
            if (e.Key == Key.Enter)
            {
                // Enter runs the search, Escape clears the text and collapses history, and any
                // other key reopens the history panel.
                viewModel.UpdateSearch.Execute();
            }
            else if (e.Key == Key.Escape)
            {
                viewModel.SearchText = null;
                viewModel.IsHistoryPanelExpanded = false;
            }
            else
            {
                viewModel.IsHistoryPanelExpanded = true;
            }
        }
    }

    private async void Recommended_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SearchOnlyViewModel viewModel &&
            sender is Button button &&
            button.DataContext is ProductSelection.Series series)
        {
            await viewModel.SearchWebPages(series);
        }
    }

    private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductFilterViewModel viewModel)
        {
            if (!viewModel.IsHistoryPanelExpanded)
            {
                viewModel.IsHistoryPanelExpanded = true;
            }
        }
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductFilterViewModel viewModel &&
            sender is MenuItem button &&
            button.DataContext is string search)
        {
            // The chosen history string replaces the search text before the search runs, so the
            // search uses that string.
            viewModel.SearchText = search;
            viewModel.UpdateSearch.Execute();
        }
    }
}
