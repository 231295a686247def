namespace UI.VisualLighting.Services.Analysis;

/// <summary>
/// The calculator's setup names. This add-in has no calculator setups to read, so the cache is never ready.
/// </summary>
public static class BrickSetupNameCache
{
    public static bool IsReadyForCalculatorAction => false;
}
