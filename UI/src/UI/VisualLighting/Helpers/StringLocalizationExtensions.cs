using System.Collections.Generic;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// The add-in's UI text by key ("ErrorPrefix".T()); a key with no text is shown as it is.
/// </summary>
public static class StringLocalizationExtensions
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["ErrorPrefix"] = "Error: ",
    };

    public static string T(this string key) => key != null && Texts.TryGetValue(key, out var text) ? text : key;
}
