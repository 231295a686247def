using System.Windows.Media;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// Frozen brushes derived from the accent colour for the shell's badges and licence card.
/// </summary>
public static class AccentBrushHelper
{
    public static SolidColorBrush MakeSolid(Color accent) => Freeze(new SolidColorBrush(accent));

    /// <summary>The badge background: the accent at a fifth of its opacity.</summary>
    public static SolidColorBrush MakeBadgeBrush(Color accent) =>
        Freeze(new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B)));

    /// <summary>
    /// Text in the accent colour, lightened on a dark theme and darkened on a light one so it
    /// stays readable on the badge.
    /// </summary>
    public static SolidColorBrush MakeTextBrush(Color accent, bool isDarkTheme) =>
        Freeze(new SolidColorBrush(isDarkTheme ? Blend(accent, Colors.White, 0.4) : Blend(accent, Colors.Black, 0.2)));

    private static Color Blend(Color from, Color to, double amount) => Color.FromRgb(
        (byte)(from.R + (to.R - from.R) * amount),
        (byte)(from.G + (to.G - from.G) * amount),
        (byte)(from.B + (to.B - from.B) * amount));

    private static SolidColorBrush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }
}
