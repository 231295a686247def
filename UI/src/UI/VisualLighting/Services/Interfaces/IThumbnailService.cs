namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Makes the view thumbnails of the export cards (ExportViewModel's constructor takes it; no member is read yet).</summary>
public interface IThumbnailService
{
}
