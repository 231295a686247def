/*
 * Code-behind for the status bar view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace UIToolbars.StatusBar
{
    public partial class StatusBar : UserControl
    {
        public StatusBar()
        {
            InitializeComponent();
        }
    }
}
