namespace UI.VisualLighting.Services;

/// <summary>The add-in's event bus (ExportViewModel's constructor takes it; no member is read yet).</summary>
public sealed class AddinEventBus
{
}
