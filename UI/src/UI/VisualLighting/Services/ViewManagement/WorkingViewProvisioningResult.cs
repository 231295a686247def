namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>Result of <see cref="Features.Export.Services.WorkingViewProvisioningService.ProvisionAsync"/>: whether a working
/// view was made (or found) and its id (the source view's id when none could be made).</summary>
public sealed record WorkingViewProvisioningResult(bool ActivationSucceeded, long WorkingViewId)
{
    /// <summary>The same fact under the name the visibility page reads.</summary>
    public bool Success => ActivationSucceeded;
}
