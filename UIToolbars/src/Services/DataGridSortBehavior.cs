/*
 * Takes over header-click sorting for a DataGrid and sorts the default collection view of its
 * ItemsSource instead. A click flips the clicked column between ascending and descending, clears
 * the arrow on every other column, and calls ApplySort. Label and ParentLabel columns are ordered
 * by a comparer on a ListCollectionView; any other column gets a sort description plus IsMainItem
 * and RowIndex tie-breakers. ReapplyCurrentSort repeats the sort shown by the headers, defaulting
 * to ParentLabel ascending. Every sort ends by recomputing the alternating IsAlternateGroup flags.
 */
using DomainData.Schedule;
using Microsoft.Xaml.Behaviors;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace UIToolbars.Services
{
    using ProductData = DomainData.Schedule.ProductData;
    public class DataGridSortBehavior : Behavior<DataGrid>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Sorting += OnSorting;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Sorting -= OnSorting;
        }

        private void OnSorting(object sender, DataGridSortingEventArgs e)
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(AssociatedObject.ItemsSource);
            if (view is null) return;

            // Prevent errors if pending edit
            if (view is IEditableCollectionView editableView)
            {
                // A ListCollectionView refuses to change its sort while an add or edit transaction
                // is open, so pending rows are committed first.
                if (editableView.IsAddingNew) editableView.CommitNew();
                if (editableView.IsEditingItem) editableView.CommitEdit();
            }

            // True only when the column is currently ascending, so a column with no arrow or a
            // descending one sorts ascending next: none to ascending, then descending, then
            // ascending again.
            bool desc = e.Column.SortDirection == ListSortDirection.Ascending;
            // Marks the event handled so the grid's own sorting does not run and add its own sort
            // descriptions.
            e.Handled = true;

            // Reset other columns
            foreach (DataGridColumn col in AssociatedObject.Columns)
                if (col != e.Column)
                    col.SortDirection = null;

            e.Column.SortDirection = desc ? ListSortDirection.Descending : ListSortDirection.Ascending;

            ApplySort(view, e.Column.SortMemberPath, desc ? ListSortDirection.Descending : ListSortDirection.Ascending);
        }

        public void ReapplyCurrentSort()
        {
            var grid = AssociatedObject;
            if (grid is null) return;

            ICollectionView view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            if (view is null) return;

            // 1) The column that already has a non-null SortDirection
            var sortedColumn = grid.Columns.FirstOrDefault(c => c.SortDirection.HasValue);

            ListSortDirection direction;
            // 2) Fallback to ParentLabel asc
            if (sortedColumn is null)
            {
                // Falls back to the ParentLabel column and shows its arrow, so the next call finds
                // it in the first step.
                sortedColumn = grid.Columns.FirstOrDefault(c => c.SortMemberPath == nameof(ProductData.ParentLabel));
                direction = ListSortDirection.Ascending;
                if (sortedColumn != null) sortedColumn.SortDirection = direction;
            }
            else
            {
                direction = sortedColumn.SortDirection.Value;
            }

            if (sortedColumn == null)
                return;

            ApplySort(view, sortedColumn.SortMemberPath, direction);
        }

        private static void ApplySort(ICollectionView view, string sortMemberPath, ListSortDirection direction)
        {
            view.SortDescriptions.Clear();

            // CustomSort exists only on ListCollectionView, so with another view type these two
            // columns stay unsorted after the clear above.
            if (sortMemberPath == "Label" || sortMemberPath == "ParentLabel")
            {
                if (view is ListCollectionView listCv)
                {
                    listCv.CustomSort = direction == ListSortDirection.Ascending
                        ? new LabelComparer()
                        : new InvertedLabelComparer(new LabelComparer());
                }
            }
            else
            {
                // Removes any comparer left by an earlier label sort so the sort descriptions
                // below decide the order.
                if (view is ListCollectionView listCv)
                    listCv.CustomSort = null;

                view.SortDescriptions.Add(new SortDescription(sortMemberPath, direction));
                // Ties on the clicked column put main items first and then keep RowIndex order.
                view.SortDescriptions.Add(new SortDescription(nameof(ProductData.IsMainItem), ListSortDirection.Descending));
                view.SortDescriptions.Add(new SortDescription(nameof(ProductData.RowIndex), ListSortDirection.Ascending));
            }

            RecomputeAlternateGroups(view);
        }

        private static void RecomputeAlternateGroups(ICollectionView view)
        {
            if (view.Groups is null) return;

            // Flips once per group, so the groups are flagged false, true, false and so on.
            bool alternateGroup = false;
            foreach (object group in view.Groups)
            {
                if (group is CollectionViewGroup collectionViewGroup)
                {
                    foreach (object item in collectionViewGroup.Items)
                    {
                        if (item is ProductData data)
                        {
                            data.IsAlternateGroup = alternateGroup;
                        }
                    }
                }
                alternateGroup = !alternateGroup;
            }
        }
    }
}
