/*
 * Code-behind for a WPF product schedule grid. It connects a ProductScheduleViewModel to MainGrid:
 * it subscribes to the model's scroll, data-loaded and column-visibility events, groups rows by
 * ParentGroupId, and sizes the Catalog and Description columns to fill the grid's leftover width.
 * Grid and button events such as selection, edits, key presses, popups, exports, images and
 * photometry are passed to the model, taking the model from DataContext each time. Event wiring is
 * done in the constructor and redone on each DataContext change. Loaded attaches a window-level
 * key handler. The two popups share a pattern of a flag that is raised on close and cleared by a
 * later dispatcher callback.
 */
using DomainData.Entity.Audit;
using DomainData.Schedule;
using Microsoft.Win32;
using Microsoft.Xaml.Behaviors;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using UIToolbars.Services;
using UITheme.Controls;

namespace UIToolbars.ProductSchedule
{
    using ProductData = DomainData.Schedule.ProductData;
    /// <summary>
    /// Represents the product schedule view.
    /// </summary>
    public partial class ProductScheduleView : UserControl
    {
        /// <summary>
        /// Set when the export popup closes and cleared at Background priority, so a click on the
        /// export button handled in the same dispatcher pass as the close is ignored instead of
        /// reopening the popup.
        /// </summary>
        private bool _exportPopupJustClosed;
        private bool _columnsPopupJustClosed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductScheduleView"/> class.
        /// </summary>
        public ProductScheduleView()
        {
            InitializeComponent();
            Loaded += ProductScheduleView_Loaded;
            DataContextChanged += ProductScheduleView_DataContextChanged;
            // Covers a view model already present after InitializeComponent; later assignments go
            // through ProductScheduleView_DataContextChanged, which does the same wiring.
            if (DataContext is ProductScheduleViewModel model)
            {
                model.ScrollIntoViewRequested += ScrollToItem;
                model.TableDataLoaded += ReapplySort;
                model.ColumnVisibilityChanged += HandleColumnVisibilityChanged;
                ConfigureGrouping(model);
                ApplyColumnVisibility(model);
            }
        }

        private void ProductScheduleView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the previous model stops a replaced view model from still scrolling,
            // re-sorting or changing columns in this view.
            if (e.OldValue is ProductScheduleViewModel oldModel)
            {
                oldModel.ScrollIntoViewRequested -= ScrollToItem;
                oldModel.TableDataLoaded -= ReapplySort;
                oldModel.ColumnVisibilityChanged -= HandleColumnVisibilityChanged;
            }

            if (e.NewValue is ProductScheduleViewModel newModel)
            {
                newModel.ScrollIntoViewRequested -= ScrollToItem; // Reset to avoid double subscription if DataContextChanged fires multiple times or re-subscribes
                newModel.ScrollIntoViewRequested += ScrollToItem;
                newModel.TableDataLoaded -= ReapplySort;
                newModel.TableDataLoaded += ReapplySort;
                newModel.ColumnVisibilityChanged -= HandleColumnVisibilityChanged;
                newModel.ColumnVisibilityChanged += HandleColumnVisibilityChanged;
                // Grouping and visibility are reapplied for each new model, because its TableData
                // and column settings may differ from the previous one.
                ConfigureGrouping(newModel);
                ApplyColumnVisibility(newModel);
            }
        }

        /// <summary>
        /// Runs whenever the model reports loaded table data. It uses the first
        /// DataGridSortBehavior attached to MainGrid; if there is none, only the resize step
        /// happens. The resize is queued at Loaded priority so it runs after pending layout and
        /// column ActualWidth values reflect the new rows.
        /// </summary>
        private void ReapplySort()
        {
            var behavior = Interaction.GetBehaviors(MainGrid)
                                      .OfType<DataGridSortBehavior>()
                                      .FirstOrDefault();
            behavior?.ReapplyCurrentSort();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(ResizeDescriptionColumn));
        }

        private void ConfigureGrouping(ProductScheduleViewModel viewModel)
        {
            // The default view is shared for a given collection instance, so the Count check stops
            // a second ParentGroupId group description when both the constructor and a DataContext
            // change configure the same TableData. If no view is returned, the rows stay
            // ungrouped.
            var view = CollectionViewSource.GetDefaultView(viewModel.TableData);
            if (view != null && view.GroupDescriptions.Count == 0)
            {
                view.GroupDescriptions.Add(new PropertyGroupDescription("ParentGroupId"));
            }
        }

        private void ScrollToItem(ProductData item)
        {
            // Scrolls first, then selects, so the requested row is realized and highlighted.
            MainGrid.ScrollIntoView(item);
            MainGrid.SelectedItem = item;
        }

        private void ProductScheduleView_Loaded(object sender, RoutedEventArgs e)
        {
            // Hook into the Window's Keydown events
            Window mainWindow = Window.GetWindow(this);
            // Removing before adding keeps a single subscription when Loaded fires again, for
            // example after the control is unloaded and reloaded. The handler is on the window's
            // bubbling KeyDown, so keys already handled by inner controls do not reach it.
            if (mainWindow != null)
            {
                mainWindow.KeyDown -= Window_PreviewKeyDown;
                mainWindow.KeyDown += new KeyEventHandler(Window_PreviewKeyDown);
            }
            
            // Ensure description column fills remaining space on load
            ResizeDescriptionColumn();
        }

        private void HandleColumnVisibilityChanged()
        {
            // Reads the current DataContext instead of the event source, so the columns always
            // match the model this view is showing.
            if (DataContext is ProductScheduleViewModel model)
            {
                ApplyColumnVisibility(model);
            }
        }

        private void ApplyColumnVisibility(ProductScheduleViewModel viewModel)
        {
            // Each column is shown or collapsed by its key in the model. A column left out of this
            // list keeps whatever visibility the XAML gives it.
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

            // Called after visibility changes because the space left for Catalog and Description
            // depends on which other columns are shown.
            ResizeDescriptionColumn();
        }

        private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeDescriptionColumn();
        }

        /// <summary>
        /// Sizes the Description column to fill any remaining horizontal space in the grid.
        /// When Catalog column is visible, splits remaining space 2:3 between Catalog and Description.
        /// </summary>
        private void ResizeDescriptionColumn()
        {
            // Skips the work before the grid has been measured or while Description is hidden. In
            // that case Catalog also keeps its current width.
            if (MainGrid.ActualWidth <= 0 || DescriptionColumn == null || DescriptionColumn.Visibility != Visibility.Visible)
                return;

            double usedWidth = 0;
            // Adds up the widths of the visible fixed columns, excluding the two columns being
            // sized. It falls back to the declared width's DisplayValue for a column not yet
            // measured, whose ActualWidth is 0.
            foreach (var col in MainGrid.Columns)
            {
                if (col == DescriptionColumn || col == CatalogColumn) continue;
                if (col.Visibility == Visibility.Visible)
                    usedWidth += col.ActualWidth > 0 ? col.ActualWidth : col.Width.DisplayValue;
            }

            double scrollBarWidth = SystemParameters.VerticalScrollBarWidth + 4; // Scrollbar + safety padding
            // Example: a 1000-wide grid with 500 of other columns and a 17 scrollbar gives 1000 -
            // 500 - 21 = 479. With Catalog visible, that becomes 191.6 for Catalog and 287.4 for
            // Description. A negative remainder leaves both columns at their MinWidth.
            double remainingWidth = MainGrid.ActualWidth - usedWidth - scrollBarWidth;

            if (CatalogColumn != null && CatalogColumn.Visibility == Visibility.Visible)
            {
                // Catalog and Description get 2:3 proportional split
                double catalogWidth = remainingWidth * 2.0 / 5.0;
                double descWidth = remainingWidth * 3.0 / 5.0;
                // Pixel widths replace any star or auto sizing from the XAML. Each width is raised
                // to the column's MinWidth so a narrow grid never shrinks a column below it.
                CatalogColumn.Width = new DataGridLength(Math.Max(CatalogColumn.MinWidth, catalogWidth));
                DescriptionColumn.Width = new DataGridLength(Math.Max(DescriptionColumn.MinWidth, descWidth));
            }
            else
            {
                DescriptionColumn.Width = new DataGridLength(Math.Max(DescriptionColumn.MinWidth, remainingWidth));
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The handler stays attached to the window, so keys arriving while this view is not
            // loaded are ignored.
            if (!IsLoaded)
            {
                return;
            }

            if (DataContext is ProductScheduleViewModel model)
            {
                // Each modifier flag is true only when that modifier alone is held, so Ctrl+Shift
                // passes false for all three. The model's return value decides whether the key
                // stops routing.
                e.Handled = model.PreviewKeyDown(e.Key.ToString(), Keyboard.Modifiers == ModifierKeys.Shift, Keyboard.Modifiers == ModifierKeys.Control, Keyboard.Modifiers == ModifierKeys.Alt);
            }
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ProductScheduleViewModel model)
            {
                if (sender is DataGrid dg)
                {
                    // The model is updated only when the primary selected item is a schedule row,
                    // so clearing the selection leaves the model's state unchanged. SelectedItems
                    // is filtered to ProductData, which drops any other row type from the
                    // multi-selection list.
                    if (dg.SelectedItem is IScheduleRow productData)
                    {
                        model.SelectRow(productData);
                        model.SelectedItems = dg.SelectedItems.OfType<ProductData>().ToList();
                    }
                }
            }
        }

        private void DataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Matches the column by its header text, so renaming the header turns this off. The
            // editing TextBox is registered with the spell checker each time a Description cell
            // enters edit mode.
            if (e.Column.Header?.ToString() == "Description")
            {
                if (e.EditingElement is TextBox textBox)
                {
                    UITheme.SpellCheck.SpellCheckHelper.RegisterTextBox(textBox);
                }
            }
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (DataContext is ProductScheduleViewModel model)
            {
                // Only committed edits are applied, and cancelled edits are ignored. ApplyEdit is
                // queued at Background priority because CellEditEnding fires before the binding
                // writes the edited value into the row, so an immediate call would see the old
                // value.
                if (e.Row.Item is IScheduleRow iStats && e.EditAction == DataGridEditAction.Commit)
                {
                    Dispatcher.BeginInvoke(new Action(() => model.ApplyEdit(iStats)), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Parent rows stay fully editable. Child rows accept edits only in the LLF and Label
            // columns, plus Watts when the row's Wattage is negative. For example, Watts on a
            // child row with Wattage 12 is cancelled, while with Wattage -1 it is allowed. Header
            // matching is ordinal and case-sensitive.
            if (e.Row.Item is IScheduleRow row && row.IsChild)
            {
                string header = e.Column?.Header?.ToString();
                if (!string.Equals(header, "LLF", StringComparison.Ordinal) &&
                    !string.Equals(header, "Label", StringComparison.Ordinal) &&
                    !(string.Equals(header, "Watts", StringComparison.Ordinal) && row.Wattage < 0))
                {
                    e.Cancel = true;
                }
            }
        }

        private void ExportPopup_Closed(object sender, EventArgs e)
        {
            _exportPopupJustClosed = true;
            Dispatcher.BeginInvoke(new Action(() => _exportPopupJustClosed = false),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ProductScheduleViewModel) return;
            // Pairs with ExportPopup_Closed: a close and a click in the same pass should leave the
            // popup closed.
            if (_exportPopupJustClosed) return;

            ExportPopup.IsOpen = true;
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // The popup is closed before the modal save dialog opens. Nothing is written if the
            // user cancels or no model is present.
            ExportPopup.IsOpen = false;
            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true && DataContext is ProductScheduleViewModel model)
            {
                model.WriteTableToCSV(dialog.FileName);
            }
        }

        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the CSV export, with a PDF filter and writer.
            ExportPopup.IsOpen = false;
            var dialog = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true && DataContext is ProductScheduleViewModel model)
            {
                model.WriteTableToPDF(dialog.FileName);
            }
        }

        private void ColumnsPopup_Closed(object sender, EventArgs e)
        {
            // Same close-then-clear guard as the export popup, used by btnColumns_Click.
            _columnsPopupJustClosed = true;
            Dispatcher.BeginInvoke(new Action(() => _columnsPopupJustClosed = false),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void btnColumns_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ProductScheduleViewModel) return;
            if (_columnsPopupJustClosed) return;

            ColumnsPopup.IsOpen = true;
        }

        private void ColumnVisibilityPopupItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ProductScheduleViewModel model)
            {
                return;
            }

            var menuItem = sender as MenuItem;
            // Each menu item carries its column setting in Tag. Items without one, and required
            // columns, are left unchanged.
            var item = menuItem?.Tag as ProductScheduleViewModel.ProductScheduleColumnVisibilityItem;
            if (item == null)
            {
                return;
            }

            if (item.IsRequired)
            {
                return;
            }

            // Flips the column's current state in the model only. The grid columns are not changed
            // here.
            model.SetColumnVisibility(item.Key, !item.IsVisible);
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Image img && img.Source != null)
            {
                string title = "Image Preview";
                // The window title defaults to the generic text and becomes the row's Catalog
                // value when the image sits inside a schedule row.
                if (FindParentDataGridRow(img)?.DataContext is IScheduleRow row)
                {
                    title = row.Catalog;
                }

                Window owner = Window.GetWindow(this);
                // The preview opens as a modal dialog centered on the owning window. Without a
                // window, no preview is shown.
                if (owner != null)
                {
                    ImagePreview preview = new ImagePreview(img.Source, title)
                    {
                        Owner = owner,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    preview.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the element and returns the first DataGridRow found, or
        /// null when it reaches the root without finding one.
        /// </summary>
        private static DataGridRow FindParentDataGridRow(DependencyObject element)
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
            if (DataContext is ProductScheduleViewModel model)
            {
                // The remove button's DataContext is the alternate photometry entry it belongs to.
                if (sender is Button btn && btn.DataContext is PhotometryData alternate)
                {
                    model.RemoveAlternateRow(alternate);
                }
            }
        }

        private void btnPhotometry_Click(object sender, RoutedEventArgs e)
        {
            // The popup opens only when the model allows photometry actions.
            if (DataContext is ProductScheduleViewModel model &&
                model.CanOpenPhotometryActions)
            {
                PhotometryPopup.IsOpen = true;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProductScheduleViewModel model)
            {
                // Each fix button is bound to the QuickFix it applies.
                if (sender is Button btn && btn.DataContext is QuickFix quickFix)
                {
                    model.ApplyFix(quickFix);
                }
            }
        }

        private void PolarPlot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ProductScheduleViewModel model)
            {
                IScheduleRow? targetRow = null;

                if (sender is DependencyObject d)
                {
                    // The row is selected in the model before its photometry is replaced. A plot
                    // that is not inside a row does nothing.
                    if (FindParentDataGridRow(d)?.DataContext is IScheduleRow row)
                    {
                        targetRow = row;
                        model.SelectRow(row);
                    }
                }

                if (targetRow != null)
                {
                    model.ReplacePhotometryForRow(targetRow);
                }
            }
        }

        private void SymbolDraw_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ProductScheduleViewModel model)
            {
                // Runs the model's symbol command directly, without selecting the row that was
                // clicked.
                model.SymbolCommand.Execute();
            }
        }

        private void DataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is DataGrid dg)
                {
                    if (dg.CurrentCell.IsValid)
                    {
                        if (dg.CurrentCell.Column != null)
                        {
                            // Commits the whole row with exitEditingMode false. The event is not
                            // marked handled, so the grid's default Enter handling still runs
                            // afterwards.
                            dg.CommitEdit(DataGridEditingUnit.Row, false);
                        }
                    }
                }
            }
        }

        private void Chevron_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProductScheduleViewModel model)
            {
                if (sender is FrameworkElement fe && fe.DataContext is ProductData product)
                {
                    // Commit any pending edits before collapsing
                    MainGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    // The cell is committed before the row so a pending cell value reaches the
                    // item before rows are collapsed or regenerated by the toggle.
                    MainGrid.CommitEdit(DataGridEditingUnit.Row, true);

                    model.ToggleExpansion(product);

                    // Force layout re-evaluation to ensure rows are rebuilt correctly
                    MainGrid.UpdateLayout();

                    e.Handled = true; // Prevent the click from bubbling up to the row and selecting it
                }
            }
        }

        private void ColorButton_ColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Drawing.Color> e)
        {
            if (sender is ColorButton cb)
            {
                if (cb.DataContext is ProductData product)
                {
                    // Update the product data
                    product.LuminaireColor = e.NewValue;

                    // Trigger the view model to apply the edit and save
                    if (DataContext is ProductScheduleViewModel model)
                    {
                        // The color is written to the row object first, so ApplyEdit runs right
                        // away, unlike cell edits, which must wait for the binding update.
                        model.ApplyEdit(product);
                    }
                }
            }
        }
    }
}
