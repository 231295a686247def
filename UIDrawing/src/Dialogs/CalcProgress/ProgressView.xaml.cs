using System.Windows.Controls;

namespace UIDrawing.Dialogs.CalcProgress
{
	/// <summary>
	/// Interaction logic for ProgressView.xaml
	/// </summary>
	public partial class ProgressView : UserControl
	{
		public ProgressView()
		{
			this.InitializeComponent();
		}
	}
}
