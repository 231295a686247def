using System.Windows;

namespace WarpSupportUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The view model starts a project scan from its own constructor.
            DataContext = new MainWindowViewModel();
        }
    }
}
