/*
 * Describes what a filter bar binds to: editable search text, its placeholder, a label and icon,
 * an active-filter flag, and a reset command with its tooltip.
 */
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Filtering
{
    public interface IFilterViewModel
    {
        string SearchText { get; set; }

        string SearchPlaceholder { get; }

        string FilterLabel { get; }

        SymbolRegular FilterIconSymbol { get; }

        ICommand ResetFilterCommand { get; }

        bool HasActiveFilter { get; }

        string ResetFilterToolTip { get; }
    }
}
