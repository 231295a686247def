using System.Windows.Controls;

namespace UIToolbars.PropertyPanels
{
    /// <summary>
    /// The left panel's calc-grid tab ("CalcGrids", FileBarModel): the grid and mask commands and the
    /// grid display settings of <see cref="GridsViewModel"/>.
    /// </summary>
    public partial class CalcGrids : UserControl
    {
        public CalcGrids()
        {
            InitializeComponent();
        }
    }
}
