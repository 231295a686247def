namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Captures the host viewport as an image (ExportViewModel's constructor takes it; no member is read yet).</summary>
public interface IViewportCaptureService
{
}
