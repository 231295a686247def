/*
 * Code-behind for the search result grid and its photometry preview. Selecting a row asks the
 * bound WebSearchViewModel to preview it, and a double-click asks the model to select it. The
 * model's PhotometryChanged event replaces the preview's view model. The event is subscribed
 * whenever a WebSearchViewModel becomes the DataContext. The horizontal scroll bar is allowed only
 * when the content area is narrow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DomainData.Entity.Products;
using DomainLogic.Services;
using UIToolbars.Photometry;
using UIToolbars.ProductSearch.SearchPanel;

namespace UIToolbars.ProductSearch
{
    /// <summary>
    /// Dashboard Search result data Grid
    /// </summary>
    public partial class WebSearchGrid : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public WebSearchGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handle mouse double click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is WebSearchViewModel model && sender is DataGrid grid)
            {
                // Selections that are not a SearchResultItem, including no selection, do nothing.
                if (grid.SelectedItem is SearchResultItem item)
                {
                    await model.GridItemSelected(item);
                }
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is WebSearchViewModel model)
            {
                // Each assignment of a WebSearchViewModel adds this handler to that model's event.
                model.PhotometryChanged += Model_PhotometryChanged;
            }
        }

        private void Model_PhotometryChanged(object? sender, (BaseProductDefinition?, ProductFiles?) e)
        {
            // A new PhotometryViewModel is built for every event from the definition in Item1,
            // which may be null.
            var viewModel = new PhotometryViewModel(e.Item1);
            // Missing files in Item2 are replaced with an empty ProductFiles before the URLs are
            // set.
            viewModel.SetUrls(e.Item2 ?? new ProductFiles());

            PhotometryView.DataContext = viewModel;
        }

        /// <summary>
        /// Model Selection is changed. User clicked on a result grid element
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is WebSearchViewModel model && sender is DataGrid grid)
            {
                if (grid.SelectedItem is SearchResultItem item)
                {
                    await model.PreviewItem(item);
                }
            }
        }

        private void ContentScroll_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateContentScrollBarVisibility();
        }

        private void ContentScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateContentScrollBarVisibility();
        }

        private void UpdateContentScrollBarVisibility()
        {
            if (ContentScroll == null) return;
            // Example: at 280 pixels wide the bar appears as needed, while at 300 or more it is
            // disabled and the content is held to the available width.
            ContentScroll.HorizontalScrollBarVisibility = ContentScroll.ActualWidth < 300
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Disabled;
        }
    }
}
