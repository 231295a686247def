using DomainData.Entity;

namespace DomainData.Scene;

/// <summary>
/// Parameters for a specific luminaire+photometry combination
/// </summary>
public class LuminaireParameters
{
    private float sceneMultiplier = 1.0f;

    /// <summary>
    /// Defaults to 1. NaN fails both comparisons, so it is ignored just like 1.5 or -0.1.
    /// </summary>
    public float SceneMultiplier
    {
        get => sceneMultiplier;
        set
        {
            // Values outside the 0..1 range are ignored
            if (value >= 0f && value <= 1f)
                sceneMultiplier = value;
        }
    }
}
