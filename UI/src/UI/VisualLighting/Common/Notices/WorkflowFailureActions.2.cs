/*
 * Builds the InfoBar buttons for a workflow failure, for use as the actions list of notice
 * builders.
 */
using System.Collections.Generic;
using System.Windows.Input;
using UI.VisualLighting.Common.Failures;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Notices;

internal static class WorkflowFailureActions
{
	public static IReadOnlyList<InfoBarAction>? For(WorkflowFailure? failure, ICommand endOtherSession,
		ICommand retry)
	{
		// A null failure or a false flag gives no buttons.
		if (failure?.IsVisualAlreadyRunning != true) return null;
		// Retry comes before End Other Session, which uses the Danger appearance.
		return new[]
		{
			new InfoBarAction("Retry", retry, ControlAppearance.Secondary),
			new InfoBarAction("End Other Session", endOtherSession, ControlAppearance.Danger)
		};
	}
}
