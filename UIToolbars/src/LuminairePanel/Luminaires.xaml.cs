/*
 * Passes the luminaire panel's UI events to the LuminairesViewModel found in DataContext, and does
 * nothing when the DataContext is some other type. Choosing a search result, from the list or from
 * a result's button, fetches that product. Clicking a project luminaire starts its placement, and
 * the placeholder menu passes its size string to PlaceholderCommand. The control also sizes the
 * placement grid's columns to its width and looks up its hosting window once, on the first search
 * submit or clear.
 */
using Prism.Events;
using Prism.Regions;
using System;
using System.Windows.Controls;
using System.Windows;
using UIToolbars.ProductSearch;
using UICore.Events;
using System.Windows.Controls.Primitives;
using ProductSelection;

namespace UIToolbars.LuminairePanel
{
    /// <summary>
    /// Interaction logic for Luminaires.xaml
    /// </summary>
    public partial class Luminaires : UserControl
    {
        // Width per button; the uniform grid gets as many columns as fit,
        // capped at the number of buttons.
        private const double ButtonEffectiveWidth = 54;
        /// <summary>
        /// Found on the first search submit or clear; once it is set, the lookup never runs again,
        /// so the LocationChanged handler is attached at most once.
        /// </summary>
        private Window _window;

        public Luminaires()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A cleared selection (null SelectedItem) does nothing; async void lets the UI keep
        /// running while the product request is awaited.
        /// </summary>
        private async void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is LuminairesViewModel vm)
            {
                if (sender is ListBox listBox)
                {
                    if (listBox.SelectedItem is SearchResult result)
                    {
                        await vm.SearchResultSelected(result);
                    }
                }
            }
        }

        /// <summary>
        /// Each product button is templated with a LumData as its DataContext, and that item is
        /// handed on for placement with the view model's active place command.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is LuminairesViewModel vm)
            {
                if (sender is Button button)
                {
                    if (button.DataContext is LumData data)
                    {
                        vm.ProductSelected(data);
                    };
                }
            }
        }

        /// <summary>
        /// Takes the same path as list selection, for a button inside a result template, so a
        /// result opens without changing the list's selection.
        /// </summary>
        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is LuminairesViewModel vm)
            {
                if (sender is Button button)
                {
                    if (button.DataContext is SearchResult result)
                    {
                        await vm.SearchResultSelected(result);
                    }
                }
            }
        }

        private void SearchInput_SearchSubmitted(object sender, RoutedEventArgs e)
        {;
            // After a submit, focus moves from the search input to the popup grid.
            popupGrid?.Focus();
            EnsureWindowForSearch();
        }

        private void SearchInput_SearchCleared(object sender, RoutedEventArgs e)
        {
            if (DataContext is LuminairesViewModel vm)
            {
                // Emptying Search runs the view model's search with empty text, which clears the
                // results and hides the result area.
                vm.Search = string.Empty;
            }
            SearchInput?.Focus();
            EnsureWindowForSearch();
        }
        private void EnsureWindowForSearch()
        {
            if (_window is not null)
                return;

            // GetWindow gives null while the control is not in a window; _window then stays null
            // and the lookup is tried again on the next search event.
            _window = Window.GetWindow(this);
            if (_window is not null)
            {
                _window.LocationChanged += win_LocationChanged;
            }
        }
        private void win_LocationChanged(object sender, System.EventArgs e)
        {
        }
        /// <summary>
        /// Handles clicks routed up from the placeholder menu; both the popup and the dropdown
        /// close even when the source is not a MenuItem with a string parameter.
        /// </summary>
        private void PlaceholderOption_Click(object sender, RoutedEventArgs e)
        {
            // The clicked MenuItem's CommandParameter holds the size string.
            if (e.OriginalSource is MenuItem item && item.CommandParameter is string size &&
                DataContext is LuminairesViewModel vm)
            {
                vm.PlaceholderCommand.Execute(size);
            }

            PlaceholderPopup.IsOpen = false;
            PlaceholderButton.IsDropdownOpen = false;
        }

        /// <summary>
        /// Example: width 200 gives (int)(200 / 54) = 3 fitting columns; with 5 children the grid
        /// uses 3, with 2 children it uses 2, and a width under 54 still gives 1.
        /// </summary>
        private void PlacementGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is UniformGrid grid)
            {
                // Calculate how many columns fit into current width.
                int fitCols = Math.Max(1, (int)(e.NewSize.Width / ButtonEffectiveWidth));

                // Cap by actual child count so there are no empty cells.
                int childCount = grid.Children.Count;

                grid.Columns = Math.Min(fitCols, childCount);
            }
        }
    }
}
