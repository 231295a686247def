using System.Drawing;

namespace DomainData.ColorMath;

/// <summary>
/// Maps a brightness scale factor (0 to 1) to a shade of a surface colour. The hue and saturation
/// stay; the value runs from black up the tone path, and past ToneSlopeStart the remaining path
/// takes the saturation out towards white.
/// </summary>
public class ToneMap
{
    private ToneMap() { }

    public ToneMap(Color color)
    {
        ColorHSV = ColorHSV.FromRGBColor(color);
        // The tone path is the climb in value up to the colour itself, then the fade of its
        // saturation to white.
        TonePathLength = ColorHSV.V + ColorHSV.S;
        ToneSlopeStart = TonePathLength == 0 ? 0 : ColorHSV.V / TonePathLength;
    }

    public ColorHSV ColorHSV { get; set; }

    public float TonePathLength { get; set; }

    /// <summary>
    /// The scale factor at which the colour itself is reached.
    /// </summary>
    public float ToneSlopeStart { get; set; }

    public Color GetColorArray(float scale)
    {
        scale = Math.Clamp(scale, 0f, 1f);
        if (ToneSlopeStart <= 0 || TonePathLength <= 0)
            return ColorHSV.ToRGBColor(new ColorHSV(ColorHSV.H, 0, scale));
        if (scale <= ToneSlopeStart)
            return ColorHSV.ToRGBColor(new ColorHSV(ColorHSV.H, ColorHSV.S, ColorHSV.V * scale / ToneSlopeStart));

        float past = ToneSlopeStart >= 1 ? 1 : (scale - ToneSlopeStart) / (1 - ToneSlopeStart);
        return ColorHSV.ToRGBColor(new ColorHSV(ColorHSV.H, ColorHSV.S * (1 - past), ColorHSV.V + (1 - ColorHSV.V) * past));
    }
}
