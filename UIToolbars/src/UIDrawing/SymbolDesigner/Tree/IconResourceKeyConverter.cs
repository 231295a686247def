using System;
using System.Globalization;
using System.Windows.Data;

namespace UIDrawing.SymbolDesigner.Tree;

/// <summary>
/// Resolves a DynamicResource key string to the actual resource object.
/// We do this in a converter (rather than {DynamicResource {Binding IconResourceKey}})
/// because dynamic resources cannot be bound via {Binding} — the {Binding} markup
/// accepts a string path, not a resource key.
/// </summary>
internal sealed partial class IconResourceKeyConverter : IValueConverter
{
    /// <summary>
    /// XAML references this through x:Static, so every icon binding shares this one instance.
    /// </summary>
    public static readonly IconResourceKeyConverter Instance = new();

    /// <summary>
    /// Looks the key up in the application's resources. The icons are ControlTemplates, so a
    /// template is shown through a XamlImage; any other resource is returned as it is. An unknown
    /// or empty key gives null (no icon).
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string key || key.Length == 0) return null;
        var resource = System.Windows.Application.Current?.TryFindResource(key);
        return resource is System.Windows.Controls.ControlTemplate template
            ? new UITheme.Controls.XamlImage { Template = template }
            : resource;
    }

    /// <summary>
    /// Icon binding is one-way; any attempt to write back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
