namespace UI.VisualLighting.Services.Interfaces;

/// <summary>The add-in's version facts (ExportViewModel's constructor takes it; no member is read yet).</summary>
public interface IAppVersionService
{
}
