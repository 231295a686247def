namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Result of <see cref="WorkingViewProvisioningService.ProvisionAsync"/>.</summary>
public sealed record WorkingViewProvisionResult(bool Success, long WorkingViewId);
