namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>What <see cref="ViewManager.GetSettings"/> reads of a view: whether it is a session working view, and its name.</summary>
public sealed record GetSettingsResult(bool SessionWorking, string? Name);
