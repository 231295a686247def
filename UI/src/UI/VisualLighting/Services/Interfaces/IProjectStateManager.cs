namespace UI.VisualLighting.Services.Interfaces;

/// <summary>The project's export state (ExportViewModel's constructor takes it; no member is read yet).</summary>
public interface IProjectStateManager
{
}
