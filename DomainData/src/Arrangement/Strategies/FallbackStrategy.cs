/*
 * Passes the settings' existing instances through as a new array instead of generating placements,
 * and fails only when the settings or their inner Settings object are null.
 */
using DomainData.DrawingEntity;

namespace DomainData.Arrangement.Strategies;

/// <summary>
/// Returns existing placements unchanged when no valid settings exist to rebuild them.
/// </summary>
public class FallbackStrategy : IArrangementStrategy
{
    public string Name { get; init; } = "Fallback";

    /// <inheritdoc />
    public string? Warning { get; private set; }

    /// <inheritdoc />
    public ArrangementInstance[] GetInstances(
        HydratedSettings settings,
        BoundingBox sourceBounds,
        OrientationMatrix sourceOrientation)
    {
        Warning = null;

        if (!SettingsValid(settings))
        {
            Warning = "Invalid settings";
            return Array.Empty<ArrangementInstance>();
        }

        return settings.ExistingInstances.ToArray();
    }

    public bool SettingsValid(HydratedSettings settings)
    {
        // The null-conditional access also covers a null settings argument, which GetInstances
        // passes straight in.
        if (settings?.Settings == null) return false;
        return true;
    }
}
