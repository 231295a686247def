namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Where the project's export state is kept (ExportViewModel's constructor takes it; no member is read yet).</summary>
public interface IProjectStateStore
{
}
