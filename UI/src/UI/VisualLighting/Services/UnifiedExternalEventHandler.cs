namespace UI.VisualLighting.Services;

/// <summary>The shared external-event handler (ExportViewModel's constructor takes it; no member is read yet).</summary>
public sealed class UnifiedExternalEventHandler
{
}
