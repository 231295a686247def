/*
 * Code-behind for the symbol tree panel, which only loads its XAML.
 */
using System.Windows.Controls;

namespace UIDrawing.SymbolDesigner;

public partial class SymbolTreePanelView : UserControl
{
    public SymbolTreePanelView()
    {
        InitializeComponent();
    }
}
