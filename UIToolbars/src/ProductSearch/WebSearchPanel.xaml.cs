/*
 * Code-behind for the panel above the search grid. Clicking a button whose data is a PanelItem
 * hands that item to the bound WebSearchPanelViewModel's PanelItemSelected and awaits it.
 */
using System.Windows;
using System.Windows.Controls;
using UIToolbars.ProductSearch.SearchPanel;

namespace UIToolbars.ProductSearch
{
    /// <summary>
    /// Panel view for search result grid view on top
    /// </summary>
    public partial class WebSearchPanel : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public WebSearchPanel()
        {
            InitializeComponent();
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is WebSearchPanelViewModel model &&
                sender is Button button &&
                button.DataContext is PanelItem item)
            {
                await model.PanelItemSelected(item);
            }
        }
    }
}
