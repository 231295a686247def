/*
 * Forwards view events to the AuditViewModel in the DataContext: a grid selection selects that
 * audit row, a button tagged with a QuickFix applies it, and a button tagged with an AuditInfo
 * hides that row.
 */
using System.Windows;
using System.Windows.Controls;
using DomainData.Entity.Audit;

namespace UIToolbars.Audit;

/// <summary>
/// Interaction logic for AuditView.xaml
/// </summary>
public partial class AuditView
{
    public AuditView()
    {
        InitializeComponent();
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is AuditViewModel vm)
        {
            if (sender is DataGrid dataGrid)
            {
                if (dataGrid.SelectedItem is AuditInfo auditInfo)
                {
                    vm.SelectAuditItem(auditInfo);
                }
            }
        }
    }

    /// <summary>
    /// Like the other handlers, this does nothing unless the DataContext, sender and Tag have the
    /// expected types, so a button with a missing or wrong Tag is silently ignored.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is AuditViewModel vm)
        {
            if (sender is Button b)
            {
                if (b.Tag is QuickFix fix)
                {
                    vm.ApplyFix(fix);
                }
            }
        }
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is AuditViewModel vm)
        {
            if (sender is Button b)
            {
                if (b.Tag is AuditInfo auditInfo)
                {
                    vm.Hide(auditInfo);
                }
            }
        }
    }
}
