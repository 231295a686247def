/*
 * Two guided-page commands, both enabled through CanConfirmAcknowledge and both ending by marking
 * the guided session complete; Apply flushes staged changes first, while Cancel saves instead.
 */
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region Guided Apply / Cancel

    [RelayCommand(CanExecute = nameof(CanConfirmAcknowledge))]
    private async Task ApplyGuardrails()
    {
        // ApplyGuardrails only commits visibility changes (hidden categories).
        // Lighting fixtures now use visual_styling_apply.
        await FlushGuidedStagedChangesAsync();
        MarkGuidedPageSessionComplete();
    }

    [RelayCommand(CanExecute = nameof(CanConfirmAcknowledge))]
    private async Task CancelGuardrails()
    {
        // With no save coordinator set, Cancel falls back to reapplying styling.
        if (_guidedPageSaveCoordinator != null)
            await _guidedPageSaveCoordinator.SaveAsync();
        else
            await ApplyStylingAsync();
        MarkGuidedPageSessionComplete();
    }

    #endregion
}
