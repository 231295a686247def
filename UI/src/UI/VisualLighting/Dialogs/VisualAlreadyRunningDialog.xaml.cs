/*
 * Sets the title, text and icons of the already-running dialog for two cases: another Visual
 * Lighting session is open, or only a leftover background process remains.
 */
using Warp.BridgeCore.Models;

namespace UI.VisualLighting.Dialogs;

public sealed partial class VisualAlreadyRunningDialog : Wpf.Ui.Controls.ContentDialog
{
    public VisualAlreadyRunningDialog(VisualLightingRunningState running)
    {
        InitializeComponent();

        Title = "Visual® Lighting Is Already Running";

        // Only the DesignerRunning state gets the save-and-close guidance. Every other state is
        // treated as a leftover background process.
        if (running == VisualLightingRunningState.DesignerRunning)
        {
            RunningText.Text = "Visual® Lighting is already running on this computer.";
            BlockIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.Broom20;
            BlockText.Text = "In the other session, save your work and close Visual® Lighting.\nSelect Retry to continue.";
            EndSessionIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.WindowDevTools16;
            EndSessionText.Text = "Select End Other Session to close the active session.\nAny unsaved work will be lost.";
        }
        else
        {
            // In this case the secondary button is disabled and Close is made the default button.
            IsSecondaryButtonEnabled = false;
            DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Close;

            RunningText.Text = "Visual® Lighting’s background process is still running,\nlikely because the previous session closed unexpectedly.";
            BlockIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.WindowDevTools16;
            BlockText.Text = "Select End Other Session to clear the remaining connection.";
            EndSessionIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.Delete24;
            EndSessionText.Text = "Restart your computer if the issue still persists.";
        }
    }
}
