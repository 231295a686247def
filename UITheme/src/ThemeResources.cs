using System;
using System.Windows;

namespace UITheme;

/// <summary>ResourceDictionary that exposes Theme brushes as a merged dictionary key (for use via <see cref="ThemeResourceExtension"/>).</summary>
public sealed class ThemeResourceDictionary : ResourceDictionary
{
    /// <summary>
    /// Theme.ResourceDictionary is merged as a child, so keys resolve through this dictionary while
    /// the theme owns the brushes.
    /// </summary>
    public ThemeResourceDictionary() => MergedDictionaries.Add(Theme.ResourceDictionary);
}

/// <summary>Markup extension for referencing theme brushes. Usage: <c>Fill="{tr:ThemeResource Background}"</c></summary>
public sealed class ThemeResourceExtension : DynamicResourceExtension
{
    public ThemeResourceExtension() { }

    public ThemeResourceExtension(ThemeResourceKey resourceKey) => ResourceKey = resourceKey;
    /// <summary>The resource key to look up in the theme dictionary.</summary>
    public new ThemeResourceKey ResourceKey
    {
        get
        {
            // A key that doesn't parse leaves the default enum value, so a non-enum key set
            // through the base reads back as that default.
            Enum.TryParse(base.ResourceKey.ToString(), out ThemeResourceKey key);
            return key;
        }
        // Stored as the enum name, so theme dictionary keys must match ThemeResourceKey member
        // names.
        set => base.ResourceKey = value.ToString();
    }
}
