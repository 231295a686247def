/*
 * Code-behind for the search box, turning keys, focus and button clicks into calls on the bound
 * SearchOnlyViewModel. Typing or focusing opens the history panel, Escape clears the text and
 * closes it, and Enter runs the search command. History entries are bound as strings and
 * recommendations as Series, and each kind of button runs its own search.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ProductSelection;
using UIToolbars.ProductSearch.Search;

namespace UIToolbars.ProductSearch
{
    /// <summary>
    /// Interaction logic for SearchOnly.xaml
    /// </summary>
    public partial class SearchOnly : UserControl
    {
        public SearchOnly()
        {
            InitializeComponent();
        }

        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (DataContext is SearchOnlyViewModel model)
            {
                // Check if Enter key is pressed
                if (e.Key == Key.Enter)
                {
                    // Enter runs the search with the current text and leaves the history panel as
                    // it is.
                    model.UpdateSearch.Execute();
                }
                 else if (e.Key == Key.Escape)
                {
                    model.SearchText = null;
                    model.IsHistoryPanelExpanded = false;
                }
                else
                {
                    // Any other key, including arrows and modifiers, expands the history panel.
                    model.IsHistoryPanelExpanded = true;
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SearchOnlyViewModel model)
            {
                if (sender is Button button && button.DataContext is string item)
                {
                    // The clicked history string becomes the search text before the command runs,
                    // so the search uses it.
                    model.SearchText = item;
                    model.UpdateSearch.Execute();
                }
            }
        }

        private async void Recommended_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SearchOnlyViewModel model)
            {
                if (sender is Button button && button.DataContext is Series item)
                {
                    await model.SearchWebPages(item);
                }
            }
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // If user focuses directly from another element, ensure history panel is enabled.
            if (DataContext is SearchOnlyViewModel model)
            {
                if (!model.IsHistoryPanelExpanded)
                    model.IsHistoryPanelExpanded = true;
            }
        }
    }
}
