namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Clears the signed-in profile's session data (ExportViewModel's constructor takes it; no member is read yet).</summary>
public interface IProfileSessionClearService
{
}
