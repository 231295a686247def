namespace UI.VisualLighting.Features.Project.Interfaces;

/// <summary>The export page as the project page's views see it (ExportViewModel implements it; no member is called yet).</summary>
public interface IProjectViewExportContext
{
}
