using System;
using System.Windows.Media;

namespace UI.VisualLighting.Services;

/// <summary>
/// The accent colours the user cycles through on the Account page; the appearance service keeps
/// the chosen one by name.
/// </summary>
public static class AccentColors
{
    public const string Default = "Blue";

    private static readonly (string Name, Color Color)[] Palette =
    {
        ("Blue", Color.FromRgb(0x00, 0x78, 0xD4)),
        ("Teal", Color.FromRgb(0x00, 0x99, 0xBC)),
        ("Green", Color.FromRgb(0x10, 0x7C, 0x10)),
        ("Orange", Color.FromRgb(0xCA, 0x50, 0x10)),
        ("Purple", Color.FromRgb(0x88, 0x17, 0x98)),
    };

    /// <summary>An unknown or empty name gives the default accent.</summary>
    public static Color ToColor(string? name)
    {
        foreach (var (entry, color) in Palette)
        {
            if (string.Equals(entry, name, StringComparison.OrdinalIgnoreCase))
                return color;
        }

        return Palette[0].Color;
    }

    /// <summary>The accent after the given one, wrapping round; an unknown name restarts the cycle.</summary>
    public static string Next(string? name)
    {
        for (var i = 0; i < Palette.Length; i++)
        {
            if (string.Equals(Palette[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return Palette[(i + 1) % Palette.Length].Name;
        }

        return Palette[0].Name;
    }
}
