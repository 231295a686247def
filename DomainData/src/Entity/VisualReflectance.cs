/*
 * Stores reflectance and transmittance as 0–1 fractions, where a user value overrides the
 * calculated reflectance; each setter keeps their sum at most 1 by lowering the other.
 */
namespace DomainData.Entity;

public class VisualReflectance()
{
    public float CalculatedReflectance { get => calculatedReflectance; internal set => calculatedReflectance = value; }
    private float calculatedReflectance = 0.5f;

    private float? userReflectance = null;
    public float? UserReflectance
    {
        get => userReflectance; set
        {
            // Ensure UserReflectance is between 0 and 1 inclusive
            if (value.HasValue && value >= 0 && value <= 1)
            {
                userReflectance = value;
                // Keeps the sum at most 1: user 0.7 with transmittance 0.5 cuts transmittance to
                // about 0.3.
                if (transmittance + userReflectance > 1)
                {
                    transmittance = 1 - (float)userReflectance;
                }
            }
            else
            {
                // Null or out-of-range input, e.g. 1.5, clears the override so Reflectance falls
                // back to the calculated value.
                userReflectance = null;
            }
        }
    }

    public float Reflectance
    {
        get
        {
            if (userReflectance != null)
            {
                return userReflectance.Value;
            }

            return calculatedReflectance;
        }
    }

    private float transmittance = 0;

    public float Transmittance
    {
        get => transmittance; set
        {
            // Ensure Transmittance is between 0 and 1 inclusive
            if (value >= 0 && value <= 1)
            {
                transmittance = value;

                // Compares with the effective Reflectance, so calculated 0.5 plus transmittance
                // 0.8 turns into a user override of about 0.2.
                if (transmittance + Reflectance > 1)
                {
                    this.UserReflectance = 1 - transmittance;
                }

            }
        }
    }

    /// <summary>
    /// When true, transmittance is treated as diffuse rather than direct.
    /// Default is false.
    /// </summary>
    public bool IsDiffuseTransmittance { get; set; } = false;

    /// <summary>
    /// Gets the transmittance as a percent (0-1)
    /// </summary>
    public float GetTransmittancePercent()
    {
        return Transmittance;
    }

    public void UpdateCalculatedReflectance(float value)
    {
        // Clearing the override makes the new value effective; transmittance is not rechecked
        // against it.
        userReflectance = null;
        calculatedReflectance = value;
    }
}
