namespace UI.VisualLighting.Services;

/// <summary>Applies the designer's lighting to the project (ExportViewModel's constructor takes it; no member is read yet).</summary>
public sealed class LightingApplyService
{
}
