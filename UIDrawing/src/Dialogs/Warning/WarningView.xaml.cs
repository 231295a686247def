/*
 * Activates the window that contains this control, if there is one, each time the control's
 * visibility changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace UIDrawing.Dialogs.Warning
{
	/// <summary>
	/// Interaction logic for WarningView.xaml
	/// </summary>
	public partial class WarningView : UserControl
	{
		public WarningView()
		{
			this.InitializeComponent();
		}

		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var window = Window.GetWindow(this);
			if (window != null) window.Activate();
		}
	}
}
