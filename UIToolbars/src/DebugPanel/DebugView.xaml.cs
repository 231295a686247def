using System;
using System.Windows;
using System.Windows.Controls;
using Prism.Events;
using Prism.Ioc;
using UICore.Events;

namespace UIToolbars.DebugPanel
{
    /// <summary>
    /// The side bar's debug page (Views.DebugView, shown with the debug feature flag): one button
    /// per renderer debug operation, each sent to the drawing as a <see cref="DisplayDebugEvent"/>.
    /// </summary>
    public partial class DebugView : UserControl
    {
        public DebugView()
        {
            InitializeComponent();
            Operations.ItemsSource = Enum.GetValues<DisplayDebugOp>();
        }

        private void Operation_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: DisplayDebugOp op })
                ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<DisplayDebugEvent>().Publish(op);
        }
    }
}
