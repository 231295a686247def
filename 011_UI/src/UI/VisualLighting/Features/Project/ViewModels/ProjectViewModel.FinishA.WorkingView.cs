using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The working-view provisioning and the guided section-box check (lifecycle.cs, 9.2).</summary>
public sealed partial class ProjectViewModel
{
    private ProjectWorkingViewProvisioning? _workingViewProvisioning;

    private ProjectWorkingViewProvisioning _workingViewProvisioningService =>
        _workingViewProvisioning ??= new ProjectWorkingViewProvisioning(_revit);

    private readonly GuidedSectionBoxExperimentService _guidedSectionBoxExperimentService = new();
}
