using System.Threading.Tasks;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Keeps the export's reference view in step with a view the user picked.</summary>
public interface IExportReferenceViewStateSync
{
    Task EnsurePreferredExportReferenceViewAsync(long viewId);
}
