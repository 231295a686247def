using System;
using System.Linq;
using DomainData.DrawingEntity;

namespace UIDrawing.Controllers;

/// <summary>
/// Maps the exitance of rendered surfaces (illuminance times reflectance) to a brightness scale
/// factor from 0 to 1 for display. Perceived brightness follows a power of exitance (exponent
/// 1/3) relative to the scene's white level, the highest exitance among the meshes it was built
/// from; RenderGamma is then applied to the result.
/// </summary>
internal sealed class BartelsonBrightness
{
    private const double BrightnessExponent = 1.0 / 3.0;
    private readonly double _whiteExitance;

    public BartelsonBrightness(RenderMesh[] meshes)
    {
        _whiteExitance = meshes
            .SelectMany(m => m.Illuminances.Select(e => (double)e * m.Reflectance))
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>Exponent applied to the brightness factor; 1 leaves it as it is.</summary>
    public float RenderGamma { get; set; } = 1f;

    /// <summary>
    /// The scale factor for one exitance. With clamp the result stays within 0 to 1; without it,
    /// exitances above the white level give factors above 1. A scene without light gives 0.
    /// </summary>
    public float ExitanceToScaleFactor(float exitance, bool clamp)
    {
        if (_whiteExitance <= 0 || exitance <= 0)
            return 0f;

        double brightness = Math.Pow(exitance / _whiteExitance, BrightnessExponent);
        double scale = Math.Pow(brightness, RenderGamma);
        if (clamp)
            scale = Math.Clamp(scale, 0.0, 1.0);
        return (float)scale;
    }
}
