/*
 * Converts between System.Drawing colours and hue, saturation and value, all scaled 0 to 1, with
 * the usual hexcone formulas; alpha is dropped, so ToRGBColor returns opaque colours.
 */
using System.Drawing;

namespace DomainData.ColorMath;

/// <summary>
/// A colour as hue, saturation and value, each from 0 to 1 (a hue of 1 is a full turn).
/// </summary>
public struct ColorHSV
{
    public ColorHSV(float h, float s, float v)
    {
        H = h;
        S = s;
        V = v;
    }

    public float H { get; set; }
    public float S { get; set; }
    public float V { get; set; }

    public static ColorHSV FromRGBColor(Color color)
    {
        float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
        float max = Math.Max(r, Math.Max(g, b));
        float min = Math.Min(r, Math.Min(g, b));
        float delta = max - min;

        float h = 0;
        if (delta > 0)
        {
            // C# remainder keeps the sign, so this can be negative: magenta (1,0,1) gives -1, then
            // -1/6, and the line below adds 1 to get 5/6.
            if (max == r) h = ((g - b) / delta) % 6f;
            else if (max == g) h = (b - r) / delta + 2f;
            else h = (r - g) / delta + 4f;
            h /= 6f;
            if (h < 0) h += 1f;
        }
        // Black has max 0, so saturation is set to 0 rather than dividing by zero.
        float s = max == 0 ? 0 : delta / max;
        return new ColorHSV(h, s, max);
    }

    public static Color ToRGBColor(ColorHSV hsv)
    {
        // Wraps any hue into [0,1), so 1.25 acts as 0.25, then scales it to a sextant index from 0
        // up to 6.
        float h = (hsv.H - MathF.Floor(hsv.H)) * 6f;
        float s = Math.Clamp(hsv.S, 0f, 1f);
        float v = Math.Clamp(hsv.V, 0f, 1f);
        float c = v * s;
        float x = c * (1 - Math.Abs(h % 2f - 1));
        float m = v - c;
        (float r, float g, float b) = (int)h switch
        {
            0 => (c, x, 0f),
            1 => (x, c, 0f),
            2 => (0f, c, x),
            3 => (0f, x, c),
            4 => (x, 0f, c),
            _ => (c, 0f, x),
        };
        return Color.FromArgb((int)MathF.Round((r + m) * 255), (int)MathF.Round((g + m) * 255), (int)MathF.Round((b + m) * 255));
    }
}
