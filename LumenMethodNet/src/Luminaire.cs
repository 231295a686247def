using CYRINO.Photom;

namespace LumenMethodNet;

/// <summary>
/// One luminaire type to place, described by its photometry. Sizes are the luminous length (X,
/// along the 0-degree plane) and width (Y) of the photometry, which the product builds in metres.
/// </summary>
public class Luminaire
{
    public Luminaire(GenericPhotoData photometric)
    {
        Photometric = photometric;
    }

    public GenericPhotoData Photometric { get; }

    /// <summary>
    /// Drop from the ceiling to the luminaire, in the engine's length unit.
    /// </summary>
    public double Suspensionlength { get; set; }

    /// <summary>
    /// Turned 90 degrees in the room, so its length runs along Y.
    /// </summary>
    public bool isRotated { get; set; }

    public double LightLossFactor { get; set; } = 1.0;

    public double GetLength => Photometric.GetLuminousBoxDimensions().X;

    public double GetWidth => Photometric.GetLuminousBoxDimensions().Y;
}
