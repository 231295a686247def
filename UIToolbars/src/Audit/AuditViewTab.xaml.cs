/*
 * Code-behind that turns clicks on audit cards, quick-fix buttons and hide buttons into calls on
 * the bound AuditViewModel, taking the finding or fix from the sender's Tag.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DomainData.Entity.Audit;

namespace UIToolbars.Audit;

public partial class AuditViewTab : UserControl
{
    public AuditViewTab()
    {
        InitializeComponent();
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        // Each card carries its finding in Tag. Clicks are ignored unless the view is bound to an
        // AuditViewModel.
        if (DataContext is AuditViewModel vm &&
            sender is Border border &&
            border.Tag is AuditInfo item)
        {
            vm.SelectAuditItem(item);
        }
    }

    private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // ReplaceProducts acts on the last clicked card's finding, so it does nothing until a card
        // has been clicked.
        if (DataContext is AuditViewModel model &&
            sender is Button button &&
            button.Tag is QuickFix fix)
        {
            model.ApplyFix(fix);
        }
    }

    private void Hide_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is AuditViewModel vm &&
            sender is Button button &&
            button.Tag is AuditInfo item)
        {
            // A hidden finding is remembered, so a re-audit does not bring it back until all
            // hidden findings are restored.
            vm.Hide(item);
        }
    }
}
