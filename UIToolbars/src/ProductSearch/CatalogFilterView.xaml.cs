/*
 * Code-behind for the catalog filter view. Clicking the title card opens the series website.
 * Hovering a subgroup row sets the description shown by the row's parent, but only when that
 * parent has more than one subgroup. Leaving a row restores the parent's default description if
 * one is set, otherwise the shared description when all subgroups agree, otherwise nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UICore.Events;
using UIToolbars.ProductSearch.SearchPanel;

namespace UIToolbars.ProductSearch
{
    /// <summary>
    /// Interaction logic for CatalogFilterView.xaml
    /// </summary>
    public partial class CatalogFilterView : UserControl
    {
        public CatalogFilterView()
        {
            InitializeComponent();
        }

        private void TitleCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A null model or missing series details yield a null website, which the check below
            // skips.
            var website = ((CatalogFilterViewModel?)_mainGrid.DataContext)?.SeriesDetails?.Website;
            if (!string.IsNullOrWhiteSpace(website))
            {
                // UseShellExecute lets the operating system's default handler open the address.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(website) { UseShellExecute = true });
            }
        }

        private void SubgroupRow_MouseEnter(object sender, MouseEventArgs e)
        {
            // Try to get SubgroupRow and parent
            if (sender is FrameworkElement fe && fe.DataContext is SubgroupRow row && row.Parent.Subgroups.Count > 1)
            {
                row.Parent.HoveredDescription = row.CatalogDescription;
            }
        }
        private void SubgroupRow_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is SubgroupRow row && row.Parent.Subgroups.Count > 1)
            {
                // If a default hover is set (mouse entered over a specific item), restore it
                if (row.Parent.DefaultHoveredDescription != null)
                {
                    row.Parent.HoveredDescription = row.Parent.DefaultHoveredDescription;
                    return;
                }

                // Otherwise determine whether subgroups share the same description
                var firstDesc = row.Parent.Subgroups[0].CatalogDescription;
                bool allSame = true;
                foreach (var sg in row.Parent.Subgroups)
                {
                    // Case is ignored, so "Lamp" and "LAMP" match and "Lamp" is shown, while
                    // "Lamp" and "Bulb" set the description to null.
                    if (!string.Equals(sg.CatalogDescription, firstDesc, StringComparison.OrdinalIgnoreCase))
                    {
                        allSame = false;
                        break;
                    }
                }
                row.Parent.HoveredDescription = allSame ? firstDesc : null;
            }
        }
    }
}
