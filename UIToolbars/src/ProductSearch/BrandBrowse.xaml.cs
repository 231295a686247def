/*
 * Code-behind for a brand browsing view. It forwards tree selections, panel button clicks and
 * brand button clicks to the BrandBrowseViewModel in DataContext and awaits each call.
 */
using ProductSelection;
using System.Windows;
using System.Windows.Controls;
using UIToolbars.ProductSearch.Brands;

namespace UIToolbars.ProductSearch;

/// <summary>
/// Interaction logic for BrandBrowse.xaml
/// </summary>
public partial class BrandBrowse : UserControl
{
    public BrandBrowse()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs only when the newly selected node is a TreeItem and the DataContext is the view model.
    /// Deselection and other node types are ignored.
    /// </summary>
    private async void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is BrandBrowseViewModel viewModel &&
            e.NewValue is TreeItem treeItem)
        {
            if (treeItem != null)
            {
                await viewModel.TreeItemSelected(treeItem);
            }
        }
    }

    /// <summary>
    /// The clicked button's own DataContext identifies which panel item was chosen.
    /// </summary>
    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is BrandBrowseViewModel viewModel &&
            sender is Button button &&
            button.DataContext is PanelItem panelItem)
        {
            await viewModel.PanelItemSelected(panelItem);
        }
    }

    private async void Brand_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is BrandBrowseViewModel viewModel &&
            sender is Button button &&
            button.DataContext is Brand brand)
        {
            await viewModel.BrandSelected(brand);
        }
    }
}
