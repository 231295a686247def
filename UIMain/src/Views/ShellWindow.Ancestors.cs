using System.Windows;

namespace UIMain.Views
{
    public partial class ShellWindow
    {
        /// <summary>
        /// The nearest element of type T at or above child (through visual, content and logical
        /// parents, as GetParent walks them), or null when there is none.
        /// </summary>
        private static T? FindVisualAncestor<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T found)
                    return found;
                child = GetParent(child);
            }
            return null;
        }
    }
}
