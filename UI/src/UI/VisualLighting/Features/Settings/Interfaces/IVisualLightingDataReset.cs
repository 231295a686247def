using System.Threading.Tasks;

namespace UI.VisualLighting.Features.Settings.Interfaces;

/// <summary>Deletes all Visual® Lighting data stored in the active Revit project.</summary>
public interface IVisualLightingDataReset
{
    Task ResetVisualLightingDataAsync();
}
