using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Services;

/// <summary>The dollhouse state a view keeps in its settings (<see cref="ViewFdvSettingExtensions"/>).</summary>
public sealed class DollhouseViewState
{
    /// <summary>The view's stored dollhouse switch; false when none is stored.</summary>
    public bool IsEnabled(View view) =>
        view.TryGetFdvSetting<bool>(FdvKeys.DollhouseEnabled, out var enabled) && enabled;

    /// <summary>The elements the dollhouse hides in the view, as stored; empty when none are stored.</summary>
    public ElementId[] ReadPerViewSuspensions(Document doc, View view) =>
        view.TryGetFdvSetting<string>(FdvKeys.DollhouseHiddenIds, out var text) && !string.IsNullOrEmpty(text)
            ? text.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => long.Parse(s, CultureInfo.InvariantCulture).ToElementId())
                .Where(id => doc.GetElement(id) is not null)
                .ToArray()
            : Array.Empty<ElementId>();
}
