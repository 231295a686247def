/*
 * Holds a view's scene ids, Revit inclusion flag and calculation mode.
 */
namespace Revit.Utilities.Visual;

public sealed class ViewSceneSettings
{
    public Guid[] SceneIds { get; set; } = Array.Empty<Guid>();
    public bool IncludeRevit { get; set; }
    public string CalculationMode { get; set; } = "Points";
    public string KeptUpdate { get; set; }

    /// <summary>
    /// With builds a new instance, and a null argument keeps the current value, so With cannot set
    /// anything to null. KeptUpdate is not copied and is null in the result.
    /// </summary>
    public ViewSceneSettings With(
        IEnumerable<Guid> sceneIds = null,
        bool? includeRevit = null,
        string calculationMode = null) => new()
        {
            SceneIds = sceneIds?.ToArray() ?? SceneIds,
            IncludeRevit = includeRevit ?? IncludeRevit,
            CalculationMode = calculationMode ?? CalculationMode
        };
}
