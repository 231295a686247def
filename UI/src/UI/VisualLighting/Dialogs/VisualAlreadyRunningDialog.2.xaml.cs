/*
 * Sets the dialog's title and fills its running, block and end-session text and icons for one of
 * two cases: a Visual Lighting designer session that is still open, or any other running state,
 * which is treated as a leftover background process.
 */
using System.Windows;
using Warp.BridgeCore.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Dialogs;

public sealed partial class VisualAlreadyRunningDialog : ContentDialog
{
    public VisualAlreadyRunningDialog(VisualLightingRunningState running)
    {
        InitializeComponent();
        Title = "Visual® Lighting Is Already Running";

        // The designer case keeps the dialog's button setup as it is, and the early return skips
        // the background-process settings below.
        if (running == VisualLightingRunningState.DesignerRunning)
        {
            RunningText.Text = "Visual® Lighting is already running on this computer.";

            BlockIcon.Symbol = SymbolRegular.DismissCircle24;
            // The embedded \n splits each message across two lines in its text block.
            BlockText.Text = "In the other session, save your work and close Visual® Lighting.\n" +
                             "Select Retry to continue.";

            EndSessionIcon.Symbol = SymbolRegular.Warning24;
            EndSessionText.Text = "Select End Other Session to close the active session.\n" +
                                  "Any unsaved work will be lost.";
            return;
        }

        // Every state other than DesignerRunning ends up here, so the secondary button is turned
        // off and Close becomes the default.
        IsSecondaryButtonEnabled = false;
        DefaultButton = ContentDialogButton.Close;
        RunningText.Text =
            "Visual® Lighting’s background process is still running,\n" +
            "likely because the previous session closed unexpectedly.";

        BlockIcon.Symbol = SymbolRegular.Warning24;
        BlockText.Text = "Select End Other Session to clear the remaining connection.";

        EndSessionIcon.Symbol = SymbolRegular.ArrowCounterclockwise24;
        EndSessionText.Text = "Restart your computer if the issue still persists.";
    }
}
