using System.Windows.Controls;

namespace UIToolbars.CommandHelp;

/// <summary>The command reference list shown in its own window from the help page.</summary>
public partial class CommandHelpView : UserControl
{
    public CommandHelpView()
    {
        InitializeComponent();
    }
}
