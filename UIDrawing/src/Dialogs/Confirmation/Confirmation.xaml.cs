using System.Windows;
using System.Windows.Controls;

namespace UIDrawing.Dialogs.Confirmation
{
	/// <summary>
	/// Interaction logic for Confirmation.xaml
	/// </summary>
	public partial class Confirmation : UserControl
	{
		public Confirmation()
		{
			this.InitializeComponent();
		}
	}
}
