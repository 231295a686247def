/*
 * Builds the Retry and End Other Session buttons offered when a workflow failure reports that
 * Visual is already running.
 */
using System.Collections.Generic;
using System.Windows.Input;
using UI.VisualLighting.Common.Failures;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Notices;

/// <summary>
/// Command-bound info bar actions for recoverable <see cref="WorkflowFailure"/> values.
/// </summary>
internal static class WorkflowFailureActions
{
    public static IReadOnlyList<InfoBarAction>? For(
        WorkflowFailure? failure,
        ICommand endOtherSession,
        ICommand retry)
    {
        // A null failure, or one not flagged as already running, gets no actions.
        if (failure?.IsVisualAlreadyRunning != true)
            return null;

        return
        [
            new InfoBarAction("Retry", retry, ControlAppearance.Secondary),
            new InfoBarAction("End Other Session", endOtherSession, ControlAppearance.Danger),
        ];
    }
}
