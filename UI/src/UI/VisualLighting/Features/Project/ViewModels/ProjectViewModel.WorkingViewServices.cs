/*
 * Gives the partial class a working-view provisioning service, built on first use and then reused,
 * along with a section-box experiment service created with the view model.
 */
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The working-view provisioning and the guided section-box check (lifecycle.cs, ViewSelectionRefresh.cs).</summary>
public sealed partial class ProjectViewModel
{
    private WorkingViewProvisioningService? _workingViewProvisioning;

    /// <summary>
    /// The provisioning service gets its own export session coordinator sharing the same event pump
    /// and logger.
    /// </summary>
    private WorkingViewProvisioningService _workingViewProvisioningService =>
        _workingViewProvisioning ??= new WorkingViewProvisioningService(_revit, new ExportSessionCoordinator(_revit, _logger), _logger);

    private readonly GuidedSectionBoxExperimentService _guidedSectionBoxExperimentService = new();
}
