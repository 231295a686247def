/*
 * Connects a product schedule grid to its view model. It listens to the model's scroll,
 * data-loaded and column-visibility events, and passes grid events to view model methods:
 * selection, edits, window key presses, and clicks on images, plots, popups, chevrons and color
 * buttons. Subscriptions are made in the constructor when a view model is already the DataContext,
 * and they are moved on each DataContext change. Column widths are recomputed on load, on resize,
 * after visibility changes and after data loads. Each time, the Description column, or Description
 * and Catalog together, fills the space that the other visible columns leave.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DomainData;
using DomainData.Schedule;
using UIToolbars.Services;

namespace UIToolbars.ProductSchedule;

/// <summary>
/// Interaction logic for ProductScheduleView.xaml
/// </summary>
public partial class ProductScheduleView : UserControl
{
    public ProductScheduleView()
    {
        InitializeComponent();

        // Attach window-level key handling once the view is loaded
        Loaded += ProductScheduleView_Loaded;

        // Wire scroll handler when DataContext changes (e.g., based on navigation to this view)
        DataContextChanged += ProductScheduleView_DataContextChanged;

        // Check initial DataContext (in case it's already set)
        if (DataContext is ProductScheduleViewModel initialViewModel)
        {
            initialViewModel.ScrollIntoViewRequested += ScrollToItem;
            initialViewModel.TableDataLoaded += ReapplySort;
            initialViewModel.ColumnVisibilityChanged += HandleColumnVisibilityChanged;
            ConfigureGrouping(initialViewModel);
            ApplyColumnVisibility(initialViewModel);
        }
    }

    /// <summary>
    /// Detaches all three handlers from the previous view model before attaching them to the new
    /// one, so a replaced model no longer drives this view.
    /// </summary>
    private void ProductScheduleView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unwire from old DataContext
        if (e.OldValue is ProductScheduleViewModel oldViewModel)
        {
            oldViewModel.ScrollIntoViewRequested -= ScrollToItem;
            oldViewModel.TableDataLoaded -= ReapplySort;
            oldViewModel.ColumnVisibilityChanged -= HandleColumnVisibilityChanged;
        }

        // Wire to new DataContext
        if (e.NewValue is ProductScheduleViewModel newViewModel)
        {
            // Removing each handler before adding it keeps at most one copy attached if this model
            // was already wired, so each event runs its handler once.
            newViewModel.ScrollIntoViewRequested -= ScrollToItem;
            newViewModel.ScrollIntoViewRequested += ScrollToItem;
            newViewModel.TableDataLoaded -= ReapplySort;
            newViewModel.TableDataLoaded += ReapplySort;
            newViewModel.ColumnVisibilityChanged -= HandleColumnVisibilityChanged;
            newViewModel.ColumnVisibilityChanged += HandleColumnVisibilityChanged;
            // Grouping and visibility are reapplied for every new model because each model brings
            // its own TableData view and column settings.
            ConfigureGrouping(newViewModel);
            ApplyColumnVisibility(newViewModel);
        }
    }

    /// <summary>
    /// Runs when the view model raises TableDataLoaded. It takes the first DataGridSortBehavior
    /// attached to MainGrid, if there is one, reapplies its sort to the new data, and then queues a
    /// column resize.
    /// </summary>
    private void ReapplySort()
    {
        var sortBehavior = Microsoft.Xaml.Behaviors.Interaction.GetBehaviors(MainGrid)
            .OfType<DataGridSortBehavior>()
            .FirstOrDefault();
        sortBehavior?.ReapplyCurrentSort();

        // Deferred to Loaded priority so the new rows have been laid out and columns report
        // ActualWidth before widths are measured.
        Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(ResizeDescriptionColumn));
    }

    /// <summary>
    /// The Count check stops repeated calls, from the constructor and from each DataContext change,
    /// from stacking duplicate ParentGroupId groupings on the same view. A null view is left
    /// ungrouped.
    /// </summary>
    private void ConfigureGrouping(ProductScheduleViewModel viewModel)
    {
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(viewModel.TableData);
        if (view != null && view.GroupDescriptions.Count == 0)
        {
            view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("ParentGroupId"));
        }
    }

    private void ScrollToItem(ProductData item)
    {
        // Scroll to the item using DataGrid's ScrollIntoView
        MainGrid.ScrollIntoView(item);
            
        // Select the item as well
        MainGrid.SelectedItem = item;
    }

    /// <summary>
    /// Loaded can fire more than once when the view is reattached, so removing before adding keeps
    /// a single KeyDown handler on the window.
    /// </summary>
    private void ProductScheduleView_Loaded(object sender, RoutedEventArgs e)
    {
        // Attach window-level key handler
        var wnd = Window.GetWindow(this);
        if (wnd != null)
        {
            wnd.KeyDown -= Window_PreviewKeyDown;
            wnd.KeyDown += Window_PreviewKeyDown;
        }

        // First sizing pass, made once the grid has a real width.
        ResizeDescriptionColumn();
    }

    private void HandleColumnVisibilityChanged()
    {
        if (DataContext is ProductScheduleViewModel viewModel)
        {
            ApplyColumnVisibility(viewModel);
        }
    }

    /// <summary>
    /// Hidden columns are Collapsed so they take no width. The resize afterwards is needed because
    /// the space left for Description changes with every toggle.
    /// </summary>
    private void ApplyColumnVisibility(ProductScheduleViewModel viewModel)
    {
        LabelColumn.Visibility = viewModel.IsColumnVisible("label") ? Visibility.Visible : Visibility.Collapsed;
        SymbolColumn.Visibility = viewModel.IsColumnVisible("symbol") ? Visibility.Visible : Visibility.Collapsed;
        SymbolColorColumn.Visibility = viewModel.IsColumnVisible("symbolColor") ? Visibility.Visible : Visibility.Collapsed;
        PhotometryColumn.Visibility = viewModel.IsColumnVisible("photometry") ? Visibility.Visible : Visibility.Collapsed;
        ImageColumn.Visibility = viewModel.IsColumnVisible("image") ? Visibility.Visible : Visibility.Collapsed;
        CatalogColumn.Visibility = viewModel.IsColumnVisible("catalog") ? Visibility.Visible : Visibility.Collapsed;
        DescriptionColumn.Visibility = viewModel.IsColumnVisible("description") ? Visibility.Visible : Visibility.Collapsed;
        DistributionColumn.Visibility = viewModel.IsColumnVisible("distribution") ? Visibility.Visible : Visibility.Collapsed;
        ManufacturerColumn.Visibility = viewModel.IsColumnVisible("manufacturer") ? Visibility.Visible : Visibility.Collapsed;
        LlfColumn.Visibility = viewModel.IsColumnVisible("llf") ? Visibility.Visible : Visibility.Collapsed;
        WattsColumn.Visibility = viewModel.IsColumnVisible("watts") ? Visibility.Visible : Visibility.Collapsed;
        QuantityColumn.Visibility = viewModel.IsColumnVisible("quantity") ? Visibility.Visible : Visibility.Collapsed;

        ResizeDescriptionColumn();
    }

    private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ResizeDescriptionColumn();
    }

    /// <summary>
    /// Adds up the widths of all other visible columns, subtracts scrollbar width plus 4, and gives
    /// the rest to Description. When Catalog is visible, the rest is split 2:3 between Catalog and
    /// Description. Example: grid 1000, other columns 500, scrollbar 17 gives 479 available, so
    /// Catalog 191.6 and Description 287.4. Each width is clamped to that column's MinWidth.
    /// </summary>
    private void ResizeDescriptionColumn()
    {
        // Nothing is resized before the grid is measured or while Description is hidden; in that
        // case Catalog keeps its current width too.
        if (MainGrid.ActualWidth <= 0 || DescriptionColumn == null || DescriptionColumn.Visibility != Visibility.Visible)
        {
            return;
        }

        double totalFixedWidth = 0;
        foreach (DataGridColumn column in MainGrid.Columns)
        {
            // Catalog is excluded from the fixed total because it shares the remaining space with
            // Description.
            if (column != DescriptionColumn && column != CatalogColumn && column.Visibility == Visibility.Visible)
            {
                // Columns not yet measured report ActualWidth 0, so their declared width is used
                // instead.
                totalFixedWidth += column.ActualWidth > 0 ? column.ActualWidth : column.Width.DisplayValue;
            }
        }

        // Reserve space for vertical scrollbar plus small padding to avoid horizontal scrollbar.
        double scrollBarPadding = SystemParameters.VerticalScrollBarWidth + 4;
        double available = MainGrid.ActualWidth - totalFixedWidth - scrollBarPadding;
        if (CatalogColumn != null && CatalogColumn.Visibility == Visibility.Visible)
        {
            double catalogWidth = available * 2 / 5;
            double descriptionWidth = available * 3 / 5;
            CatalogColumn.Width = new DataGridLength(System.Math.Max(CatalogColumn.MinWidth, catalogWidth));
            DescriptionColumn.Width = new DataGridLength(System.Math.Max(DescriptionColumn.MinWidth, descriptionWidth));
        }
        else
        {
            // If the other columns fill the grid, available can be zero or negative; MinWidth then
            // wins and the grid may scroll horizontally.
            DescriptionColumn.Width = new DataGridLength(System.Math.Max(DescriptionColumn.MinWidth, available));
        }
    }
        
    /// <summary>
    /// The IsLoaded check ignores keys while the view is unloaded but still subscribed to the
    /// window. Whatever the view model returns decides whether the key stops routing.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsLoaded) return;

        if (DataContext is ProductScheduleViewModel viewModel)
        {
            // Each modifier flag uses equality, so it is true only when that modifier is held
            // alone; Shift+Ctrl makes all three false.
            e.Handled = viewModel.PreviewKeyDown(
                        e.Key.ToString(),
                        System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Shift,
                        System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control,
                        System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Alt);
        }
    }

    /// <summary>
    /// The view model is updated only when SelectedItem is an IScheduleRow, so clearing the
    /// selection leaves its state unchanged. SelectedItems is filtered to ProductData, which drops
    /// other row types from the list.
    /// </summary>
    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ProductScheduleViewModel viewModel)
        {
            if (sender is DataGrid dataGrid)
            {
                if (dataGrid.SelectedItem is IScheduleRow selectedRow)
                {
                    viewModel.SelectRow(selectedRow);
                    viewModel.SelectedItems = dataGrid.SelectedItems.OfType<ProductData>().ToList();
                }
            }
        }
    }

    private void DataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Matched by header text, so the Description column gets spell checking only while its
        // header reads exactly "Description".
        if (e.Column.Header?.ToString() == "Description" && e.EditingElement is TextBox textBox)
        {
            UITheme.SpellCheck.SpellCheckHelper.RegisterTextBox(textBox);
        }
    }

    /// <summary>
    /// Only committed edits reach the view model; cancelled edits are ignored.
    /// </summary>
    private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if(DataContext is ProductScheduleViewModel viewModel)
        {
            if(e.Row.Item is IScheduleRow row && e.EditAction == DataGridEditAction.Commit)
            {
                // At CellEditEnding the edited value has not yet been written to the bound item.
                // Running ApplyEdit at Background priority, after the commit finishes, lets the
                // view model see the new value.
                Dispatcher.BeginInvoke(new Action(() => viewModel.ApplyEdit(row)), DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// On child rows, LLF and Label are never editable, and Watts is locked when the row's wattage
    /// is negative. Headers are compared ordinally and case-sensitively.
    /// </summary>
    private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Row.Item is IScheduleRow row && row.IsChild)
        {
            var header = e.Column?.Header?.ToString();
            if (string.Equals(header, "LLF", StringComparison.Ordinal) ||
                string.Equals(header, "Label", StringComparison.Ordinal) ||
                (string.Equals(header, "Watts", StringComparison.Ordinal) && row.Wattage < 0))
            {
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// The CSV is written only after the user confirms a file name; if the DataContext is not the
    /// view model, the chosen name is dropped.
    /// </summary>
    private void btnExport_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.SaveFileDialog openFileDialog = new()
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
        };
        if (openFileDialog.ShowDialog().GetValueOrDefault() == true)
        {
            if (DataContext is ProductScheduleViewModel viewModel)
            {
                viewModel.WriteTableToCSV(openFileDialog.FileName);
            }
        }
    }

    /// <summary>
    /// True only between the columns popup closing and the next Background-priority dispatcher
    /// pass.
    /// </summary>
    private bool _columnsPopupJustClosed = false;

    private void ColumnsPopup_Closed(object? sender, EventArgs e)
    {
        _columnsPopupJustClosed = true;
        // Clear the flag after the button's click event has had a chance to fire
        Dispatcher.BeginInvoke(() => _columnsPopupJustClosed = false, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void btnColumns_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ProductScheduleViewModel)
            return;

        // If the popup closed moments ago (it consumed this click), don't immediately reopen it.
        if (_columnsPopupJustClosed)
            return;

        ColumnsPopup.IsOpen = true;
    }

    /// <summary>
    /// Required columns cannot be toggled. Other columns flip from the item's current IsVisible
    /// value.
    /// </summary>
    private void ColumnVisibilityPopupItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductScheduleViewModel viewModel && sender is MenuItem menuItem && menuItem.Tag is ProductScheduleViewModel.ProductScheduleColumnVisibilityItem item)
        {
            if (item.IsRequired)
            {
                return;
            }

            viewModel.SetColumnVisibility(item.Key, !item.IsVisible);
        }
    }

    private void Image_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.Image image && image.Source != null)
        {
            // Prefer the catalog number of the schedule row that owns this image as the preview title.
            string title = "Image Preview";
            // When the image is not inside a row, or the row is not an IScheduleRow, the default
            // title stays.
            if (FindParentDataGridRow(image)?.DataContext is IScheduleRow scheduleRow)
            {
                title = scheduleRow.Catalog;
            }

            // Create and show the image preview window as a dialog
            Window parentWindow = Window.GetWindow(this);
            // No owning window means no preview is shown.
            if (parentWindow != null)
            {
                var previewWindow = new ImagePreview(image.Source, title)
                {
                    Owner = parentWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                previewWindow.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Walks up visual parents starting with the element itself and returns the first DataGridRow.
    /// It returns null for a null element or when no row is found.
    /// </summary>
    private static DataGridRow? FindParentDataGridRow(DependencyObject? element)
    {
        while (element != null)
        {
            if (element is DataGridRow row)
            {
                return row;
            }

            element = VisualTreeHelper.GetParent(element);
        }

        return null;
    }

    private void RemoveAlternate_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductScheduleViewModel viewModel)
        {
            if (sender is Button button)
            {
                // Only buttons bound to a PhotometryData item remove an alternate row; other
                // buttons are ignored.
                if (button.DataContext is PhotometryData photometryData)
                {
                    viewModel.RemoveAlternateRow(photometryData);
                }
            }
        }
    }

    private void btnPhotometry_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductScheduleViewModel viewModel)
        {
            // Opens the popup only when the view model allows photometry actions; otherwise the
            // click does nothing.
            if (viewModel.CanOpenPhotometryActions)
            {
                PhotometryPopup.IsOpen = true;
            }
        }
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductScheduleViewModel viewModel)
        {
            if (sender is Button button)
            {
                // Applies the QuickFix bound to the clicked button; buttons bound to anything else
                // are ignored.
                if (button.DataContext is DomainData.Entity.Audit.QuickFix fix)
                    viewModel.ApplyFix(fix);
            }
        }
    }

    private void PolarPlot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ProductScheduleViewModel viewModel)
        {
            // Replace photometry only for the schedule row that contains the clicked plot.
            IScheduleRow? rowToUpdate = null;
            // A double click outside any schedule row changes nothing. Inside a row, that row is
            // selected first and then its photometry is replaced.
            if (sender is DependencyObject dependencyObject)
            {
                if (FindParentDataGridRow(dependencyObject)?.DataContext is IScheduleRow clickedRow)
                {
                    rowToUpdate = clickedRow;
                    viewModel.SelectRow(clickedRow);
                }
            }
            if (rowToUpdate != null)
            {
                viewModel.ReplacePhotometryForRow(rowToUpdate);
            }
        }
    }

    private void SymbolDraw_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ProductScheduleViewModel viewModel)
        {
            // No row is passed to the command.
            viewModel.SymbolCommand.Execute();
        }
    }

    private void DataGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (sender is DataGrid dataGrid)
            {
                // Enter commits the whole row only when a valid cell is current. The event is not
                // marked handled, so the grid's own Enter handling still runs.
                if (dataGrid.CurrentCell.IsValid)
                {
                    var column = dataGrid.CurrentCell.Column;
                    if (column != null)
                    {
                        dataGrid.CommitEdit(DataGridEditingUnit.Row, false);
                    }
                }
            }
        }
    }

    private void Chevron_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductScheduleViewModel viewModel)
        {
            if (sender is FrameworkElement element && element.DataContext is ProductData productData)
            {
                // Commit any in-progress edit before collapsing, so cell edits are not lost.
                MainGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                MainGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                viewModel.ToggleExpansion(productData);
                MainGrid.UpdateLayout();
                e.Handled = true;
            }
        }
    }

    private void ColorButton_ColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Drawing.Color> e)
    {
        if (sender is UITheme.Controls.ColorButton colorButton)
        {
            if (colorButton.DataContext is ProductData productData)
            {
                // The color is written straight to the item and ApplyEdit runs immediately,
                // because no grid cell edit is pending here.
                productData.LuminaireColor = e.NewValue;

                if (DataContext is ProductScheduleViewModel viewModel)
                {
                    viewModel.ApplyEdit(productData);
                }
            }
        }
    }
}
