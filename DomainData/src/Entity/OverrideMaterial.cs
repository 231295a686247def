/*
 * Material with a name, a colour and a VisualReflectance, plus static helpers that convert between
 * 0–1 fractions, bytes, grey colours and reflectance values. Integer inputs are percents, while
 * ReflectanceFromColor takes a 0–1 transmittance and returns linear-light luminance.
 */
using System.ComponentModel;
using System.Drawing;

namespace DomainData.Entity;


public class OverrideMaterial : BaseEntity, IMaterial
{
    public string Name { get; set; } = "";

    public OverrideMaterial()
    {
        VisualReflectance = new VisualReflectance();
    }

    public OverrideMaterial(string name, int reflectance)
    {
        this.Name = name;
        // The integer percent becomes a fraction, e.g. 50 gives 0.5f.
        VisualReflectance = new VisualReflectance() { UserReflectance = ((float)reflectance) / 100 };
        Color = OverrideMaterial.GetColorFromPercent(reflectance, 0);
    }

    [Browsable(false)]
    public Color VisualColor
    {
        get
        {
            // Alpha is opacity: Transmittance 0.25 gives 0.75 × 255 = 191.25, truncated to 191.
            return Color.FromArgb((int)GetByteFromPercent(1 - this.VisualReflectance.Transmittance), this.Color.R, this.Color.G, this.Color.B);
        }
    }

    public Color Color { get; set; }

    [Category("Visual Reflectance")]
    public VisualReflectance VisualReflectance { get; set; }

    public override string ToString()
    {
        return Name;
    }
    internal static byte GetByteFromPercent(float percent)
    {
        if (percent > 1 || percent < 0)
        {
            throw new System.ArgumentException("Values should be 0-1 inclusive");
        }

        // The byte cast truncates, so 0.5 gives 127, not 128.
        return (byte)(percent * byte.MaxValue);
    }

    public static Color GetColorFromPercent(int reflectance, int transmittance)
    {
        byte grey = OverrideMaterial.GetByteFromPercent(((float)reflectance) / 100);
        // Grey level comes from reflectance and alpha from opacity: transmittance 20 gives 0.8 ×
        // 255 = 204.
        return Color.FromArgb((int)OverrideMaterial.GetByteFromPercent((100 - transmittance) / 100f), grey, grey, grey);
    }

    public static int ReflectanceFromColorBasic(Color c, int transmittance)
    {
        // Mean channel fraction times opacity percent, e.g. grey 128 with transmittance 0 gives
        // 50.2, rounded to 50.
        return (int)Math.Round((((double)c.R) / 255 + ((double)c.G) / 255 + ((double)c.B) / 255) / 3 * (100 - transmittance), 0);
    }

    /// <summary>
    /// Calculates the reflectance (brightness) of the given color.
    /// </summary>
    /// <param name="c"></param>
    /// <returns>Reflectance (0.0-1.0)</returns>
    public static float ReflectanceFromColor(Color c, float transmittance)
    {
        double r = Linearize(c.R);
        double g = Linearize(c.G);
        double b = Linearize(c.B);

        double luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;

        // Transmittance here is a 0–1 fraction, not a percent as in ReflectanceFromColorBasic.
        luminance *= (1.0f - transmittance);

        return (float)Math.Max(0.0, Math.Min(1.0, luminance));
    }

    static double Linearize(byte channel)
    {
        double fs = channel / 255.0;
        return fs <= 0.04045
            ? fs / 12.92
            : Math.Pow((fs + 0.055) / 1.055, 2.4);
    }
}
