using System.Windows;
using System.Windows.Controls;

namespace UIDrawing.Dialogs.Message
{
	/// <summary>
	/// Interaction logic for MessageView.xaml
	/// </summary>
	public partial class MessageView : UserControl
	{
		public MessageView()
		{
			this.InitializeComponent();
		}
	}
}
