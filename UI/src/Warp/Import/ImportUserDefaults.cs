/*
 * Carries the user's import defaults as an immutable record, and FromSettings normalizes raw
 * settings before building one, passing the connector and scene flags through unchanged.
 */
namespace Warp.Import;

public sealed record ImportUserDefaults(
    double DefaultPowerFactor,
    bool AddElectricalConnector,
    double? DefaultVoltage,
    bool ApplyScenesToRevitViews = true,
    bool UseRevitScene = false)
{
    // Fallback carries the default power factor (0.95), an electrical connector and no voltage.
    public static readonly ImportUserDefaults Fallback = new(
        DefaultPowerFactor: 0.95,
        AddElectricalConnector: true,
        DefaultVoltage: null);

    public static ImportUserDefaults FromSettings(
        double defaultPowerFactor,
        bool addElectricalConnector,
        double? defaultVoltage,
        bool applyScenesToRevitViews = true,
        bool useRevitScene = false)
    {
        // Only values in (0, 1] are kept, so 1.2 or 0 falls back to 0.95.
        var normalizedPowerFactor = defaultPowerFactor > 0d && defaultPowerFactor <= 1d
            ? defaultPowerFactor
            : Fallback.DefaultPowerFactor;

        // Null, zero or negative voltages become null, so 230 stays 230 but -5 is dropped.
        var normalizedVoltage = defaultVoltage is > 0d ? defaultVoltage : null;

        return new ImportUserDefaults(
            normalizedPowerFactor,
            addElectricalConnector,
            normalizedVoltage,
            applyScenesToRevitViews,
            useRevitScene);
    }
}
