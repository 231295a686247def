using System.Threading.Tasks;
using Autodesk.Revit.DB;
using UI.VisualLighting.Services;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// Asks the user before the export switches the host to the plugin's working view, and switches
/// it: holds the working view adopted for the session.
/// </summary>
public sealed class WorkingViewSwitchPrompt
{
    private readonly RevitEventPump _revit;
    private readonly IContentDialogService? _dialogs;
    private View? _workingView;

    public WorkingViewSwitchPrompt(RevitEventPump revit, IContentDialogService? dialogs)
    {
        _revit = revit;
        _dialogs = dialogs;
    }

    /// <summary>A working view is adopted and the host shows another view.</summary>
    public bool IsActiveViewNotWorkingView =>
        _workingView is { } view
        && view.Document?.ActiveView is { } active
        && active.Id != view.Id;

    public void SetAdoptedWorkingView(View? view) => _workingView = view;

    public void Clear() => _workingView = null;

    /// <summary>True when the user agrees to switch (or nothing needs switching).</summary>
    public async Task<bool> ConfirmSwitchAsync()
    {
        if (!IsActiveViewNotWorkingView || _dialogs is null)
            return !IsActiveViewNotWorkingView;

        var result = await _dialogs.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
        {
            Title = "Switch to the Visual® Lighting view?",
            Content = "Visual® Lighting works in its own 3D view. Switch to it now?",
            PrimaryButtonText = "Switch",
            CloseButtonText = "Cancel",
        });
        return result == ContentDialogResult.Primary;
    }

    /// <summary>Makes the adopted working view the host's active view.</summary>
    public Task ActivateWorkingViewAsync()
    {
        var view = _workingView;
        if (view is null)
            return Task.CompletedTask;

        return _revit.RunAsync(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc is not null && uiDoc.ActiveView?.Id != view.Id)
                uiDoc.ActiveView = view;
        });
    }
}
