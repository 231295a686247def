namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The export's external-event handler (ExportViewModel's constructor takes it; no member is read yet).</summary>
public sealed class ExportExternalEventHandler
{
}
