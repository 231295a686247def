using System.Windows.Controls;
namespace UIDrawing.Views;

/// <summary>
/// StatusBar.xaml에 대한 상호 작용 논리
/// </summary>
public partial class StatusBar : UserControl
{
    public StatusBar()
    {
        // Loads StatusBar.xaml markup; must run before using anything defined there.
        InitializeComponent();
    }
}
