using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace UICore.Converters
{
    /// <summary>
    /// Custom <see cref="IMultiValueConverter"/> used to calculate TreeView item layout properties
    /// </summary>
    public class TreeViewLayoutConverter : IMultiValueConverter
    {
        /// <summary>
        /// The margin is reserved only when the scroll bar visibility passed as the third value is
        /// Visible.
        /// </summary>
        private const double ScrollBarReserve = 8.0;
        /// <summary>
        /// Used until the item's first grid column has been measured, when its ActualWidth is still
        /// 0.
        /// </summary>
        private const double DefaultIndentWidth = 16.0;

        /// <summary>
        /// Holds each item's depth, where -1 means not computed yet; once stored, the value is
        /// never recomputed here, even if the item later moves in the tree.
        /// </summary>
        private static readonly DependencyProperty CachedDepthProperty =
        DependencyProperty.RegisterAttached(
            "CachedDepth",
            typeof(int),
            typeof(TreeViewLayoutConverter),
            new PropertyMetadata(-1));

        /// <inheritdoc />
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With no parameter the converter returns a width; "Margin" and "ContentMargin" return
            // thicknesses instead.
            var mode = parameter as string ?? "Width";

            if (values.Length < 2 || values[1] is not DependencyObject first)
            {
                return mode == "Margin"
                    ? new Thickness(0)
                    : DependencyProperty.UnsetValue;
            }

            // The search begins at the element itself, so the bound element may be the item.
            var item = FindAncestor<TreeViewItem>(first);

            if (item == null)
            {
                if (mode == "Margin")
                {
                    return new Thickness(0);
                }

                // Outside any TreeViewItem, the available width passes through unchanged.
                return values[0] is double availableWidth
                    ? availableWidth
                    : DependencyProperty.UnsetValue;
            }

            int depth = GetDepth(item);
            double indentWidth = GetIndentWidth(item);
            double reserve = values.Length >= 3 && values[2] is Visibility visibility && visibility == Visibility.Visible
                ? ScrollBarReserve
                : 0;

            if (mode == "Margin")
            {
                // The negative left margin cancels the indentation of all enclosing levels, so a
                // row starts at the same x position at every depth.
                return new Thickness(-depth * indentWidth, 0, reserve, 0);
            }

            if (mode == "ContentMargin")
            {
                return new Thickness(0, 0, reserve, 0);
            }

            if (values[0] is not double availableWidth2)
            {
                return DependencyProperty.UnsetValue;
            }

            var treeView = FindAncestor<TreeView>(item);
            double treeViewPadding = treeView != null
                ? treeView.Padding.Left + treeView.Padding.Right
                : 0;

            // The indent counts one level more than the depth, so a top-level item still loses one
            // indent column.
            double itemIndentChrome = (depth + 1) * indentWidth;

            // Example: width 300, depth 2, indent 16 and padding 2 + 2 give 300 - 48 - 4 = 248;
            // narrow space clamps the result to 0 rather than going negative.
            return Math.Max(availableWidth2 - itemIndentChrome - treeViewPadding, 0);
        }

        /// <inheritdoc />
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
          throw new NotSupportedException();

        /// <summary>
        /// Gets the TreeViewItem indent width from the first child Grid column 0 measured width.
        /// </summary>
        /// <param name="item">The TreeViewItem to get indent width from.</param>
        /// <returns>The measured indent width, or <see cref="DefaultIndentWidth"/> if not measured yet.</returns>
        private static double GetIndentWidth(TreeViewItem item)
        {
            // Before layout the column's ActualWidth is 0, so the default indent is returned
            // rather than a zero width.
            if (VisualTreeHelper.GetChildrenCount(item) > 0 &&
                VisualTreeHelper.GetChild(item, 0) is Grid itemRoot &&
                itemRoot.ColumnDefinitions.Count >= 1 &&
                itemRoot.ColumnDefinitions[0].ActualWidth > 0)
            {
                return itemRoot.ColumnDefinitions[0].ActualWidth;
            }

            return DefaultIndentWidth;
        }

        /// <summary>
        /// Counts the number of TreeViewItem ancestors of this item in the visual tree.
        /// Cached with a DP.
        /// </summary>
        /// <param name="item">The TreeViewItem to get depth for.</param>
        /// <returns>The depth level (0 = top-level item).</returns>
        private static int GetDepth(TreeViewItem item)
        {
            var cached = (int)item.GetValue(CachedDepthProperty);
            if (cached >= 0)
            {
                return cached;
            }

            int depth = 0;

            // Counting starts at the parent, so the item does not count itself and a top-level
            // item has depth 0.
            DependencyObject current = VisualTreeHelper.GetParent(item);
            while (current != null)
            {
                if (current is TreeViewItem)
                {
                    depth++;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            // Storing the depth avoids walking the visual tree again on every conversion for this
            // item.
            item.SetValue(CachedDepthProperty, depth);

            return depth;
        }

        /// <summary>
        /// Walks up the visual tree to find the first ancestor of the specified type.
        /// </summary>
        /// <typeparam name="T">The type of ancestor to search for.</typeparam>
        /// <param name="current">The starting element.</param>
        /// <returns>The first ancestor matching T, or null if none found.</returns>
        private static T FindAncestor<T>(DependencyObject current)
    where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T ancestor)
                {
                    return ancestor;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
