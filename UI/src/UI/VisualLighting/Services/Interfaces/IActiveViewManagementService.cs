namespace UI.VisualLighting.Services.Interfaces;

/// <summary>The active-view management of the export page (a field of ExportViewModel no member of which is read yet).</summary>
public interface IActiveViewManagementService
{
}
