using System.ComponentModel;
using System.Globalization;
using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;

namespace Revit.Utilities.Revit;

/// <summary>
/// A view's named settings, kept as text in the add-in's storage on the view
/// (<see cref="DocumentStorage.RetrieveElementSettings"/>).
/// </summary>
public static class ViewFdvSettingExtensions
{
    /// <summary>Reads a setting converted to <typeparamref name="T"/>; false when the view has none (or it does not convert).</summary>
    public static bool TryGetFdvSetting<T>(this View view, string key, out T? value)
    {
        value = default;
        if (view is null || !DocumentStorage.RetrieveElementSettings(view).TryGetValue(key, out var text)) return false;
        try
        {
            value = (T?)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes a setting; false outside a transaction. The read-only and UI-visibility flags are kept beside the value.
    /// </summary>
    public static bool TrySetFdvSetting(this View view, string key, string value, bool isReadOnly = false, bool isVisibleInUi = true)
    {
        if (view is null) return false;
        var settings = DocumentStorage.RetrieveElementSettings(view);
        settings[key] = value;
        settings[key + ".Flags"] = (isReadOnly ? "ReadOnly" : "ReadWrite") + (isVisibleInUi ? ",Visible" : ",Hidden");
        return DocumentStorage.StoreElementSettings(view, settings);
    }
}
