/*
 * Code-behind for the calculation panel: on load it registers the Calculate button as the tutorial
 * anchor "Calculate", and a grid selection passes the chosen GridData row to the CalcViewModel.
 */
using DomainData.Schedule;
using Prism.Ioc;
using UICore.Tutorial;
using UIToolbars.PropertyPanels;

namespace UIToolbars.CalcPanel;

/// <summary>
/// Interaction logic for CalcPanel.xaml
/// </summary>
public partial class CalcPanel
{
    public CalcPanel()
    {
        InitializeComponent();
    }

    /// <summary>The tutorial's "Calculate" step points at the Calculate button.</summary>
    private void CalcPanel_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Any exception from resolving the registry or from registering is swallowed, so the
            // panel still loads, just without the anchor.
            ContainerLocator.Container.Resolve<ITutorialAnchorRegistry>().Register("Calculate", CalculateButton);
        }
        catch { }
    }

    private void DataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DataContext is CalcViewModel vm)
        {
            if (sender is System.Windows.Controls.DataGrid dataGrid)
            {
                if (dataGrid.SelectedItem is GridData gridData)
                {
                    vm.SelectRow(gridData);
                }
            }
        }
    }
}
