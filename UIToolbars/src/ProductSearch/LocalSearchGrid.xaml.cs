/*
 * Code-behind for a grid of local FolderItem results with a photometry preview. A selection change
 * stores all selected rows on the LocalSearchViewModel and previews the current row by file path.
 * A double-click sends only the current row, Escape in the filter box clears the filter, and the
 * view model's PhotometryChanged event swaps in a new PhotometryViewModel.
 */
using DomainData.Entity.Products;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UIToolbars.Photometry;
using UIToolbars.ProductSearch.Local;

namespace UIToolbars.ProductSearch;

/// <summary>
/// Interaction logic for LocalSearchGrid.xaml
/// </summary>
public partial class LocalSearchGrid : UserControl
{
    public LocalSearchGrid()
    {
        InitializeComponent();
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is LocalSearchViewModel viewModel)
        {
            if (sender is DataGrid grid)
            {
                if (grid.SelectedItem is FolderItem item)
                {
                    // Wraps the current row in a one-element collection, so a double-click acts on
                    // that row alone even when several rows are selected.
                    viewModel.GridItemSelected([item]);
                }
            }
        }
    }

    private void ResultFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (this.DataContext is LocalSearchViewModel viewModel)
            {
                viewModel.SearchFilter = string.Empty;
            }
        }
    }

    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is LocalSearchViewModel viewModel)
        {
            viewModel.PhotometryChanged += Model_PhotometryChanged;
        }
    }

    private void Model_PhotometryChanged(object? sender, BaseProductDefinition? e)
    {
        // A fresh view model is built for each event, including one with a null definition, and it
        // replaces whatever the photometry view showed.
        PhotometryView.DataContext = new PhotometryViewModel(e);
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is LocalSearchViewModel viewModel)
        {
            if (sender is DataGrid grid)
            {
                if (grid.SelectedItem is FolderItem item &&
                    item.Filepath != null)
                {
                    viewModel.SelectedItems = grid.SelectedItems.Cast<FolderItem>().ToList();
                    viewModel.PreviewItem(item.Filepath);
                }
            }
        }
    }
}
