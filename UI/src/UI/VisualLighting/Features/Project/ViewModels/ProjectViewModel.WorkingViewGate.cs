using System;
using System.Threading.Tasks;
using UI.VisualLighting.Features.Export.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>State flags and the working-view gate the core partial files (Construction.cs, LightingFixtures.cs, AnalysisSelection.cs) read and no file declared.</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>Set while the fixture filter is changed programmatically, so the change is not written back to the view.</summary>
    private bool _suppressFilterChange;

    /// <summary>The last state of the "hide all lighting fixtures" toggle.</summary>
    private bool _areAllLightingFixturesHidden;

    private WorkingViewSwitchPrompt? _workingViewGate_;

    /// <summary>Asks before the page switches the host to the working view, and switches it.</summary>
    private WorkingViewSwitchPrompt _workingViewGate => _workingViewGate_ ??= new WorkingViewSwitchPrompt(_revit, null);

    /// <summary>Asks to switch to the working view and, when the user agrees, makes it the host's active view.</summary>
    private Func<Task> _ensureWorkingViewSwitchPrompt => async () =>
    {
        if (await _workingViewGate.ConfirmSwitchAsync())
            await _workingViewGate.ActivateWorkingViewAsync();
    };

    /// <summary>The display mode the calculation results are drawn in: the session's global mode.</summary>
    private string AnalysisDisplayModeToRender => AnalysisDisplayMode;

    /// <summary>The index of the shown section (ProjectSection order; 5 is the lighting fixture schedule).</summary>
    private int SelectedTabIndex => (int)CurrentSection;
}
