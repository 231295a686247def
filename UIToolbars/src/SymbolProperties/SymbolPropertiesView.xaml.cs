using System.Windows.Controls;

namespace UIToolbars.SymbolProperties
{
    /// <summary>
    /// The symbol designer's right panel ("SymbolPropertiesView"): the selected product's
    /// components with their shape inputs.
    /// </summary>
    public partial class SymbolPropertiesView : UserControl
    {
        public SymbolPropertiesView()
        {
            InitializeComponent();
        }
    }
}
