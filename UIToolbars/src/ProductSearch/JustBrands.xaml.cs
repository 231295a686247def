/*
 * Code-behind for a brand list. Clicking a button whose DataContext is a Brand passes it to the
 * JustBrandsViewModel, and nothing happens when either binding holds another type.
 */
using ProductSelection;
using System.Windows;
using System.Windows.Controls;
using UIToolbars.ProductSearch.Brands;

namespace UIToolbars.ProductSearch;

/// <summary>
/// Interaction logic for JustBrands.xaml
/// </summary>
public partial class JustBrands : UserControl
{
    public JustBrands()
    {
        InitializeComponent();
    }

    private void Brand_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is JustBrandsViewModel viewModel &&
            sender is Button button &&
            button.DataContext is Brand brand)
        {
            viewModel.BrandSelected(brand);
        }
    }
}
