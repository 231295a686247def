namespace UI.VisualLighting.Services.Interfaces;

/// <summary>The import page's notifications (a field of ExportViewModel no member of which is read yet).</summary>
public interface IImportUiNotifications
{
}
