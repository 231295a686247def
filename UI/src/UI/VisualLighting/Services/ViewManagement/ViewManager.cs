using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// The Project page's reads and writes of a working view's settings (<see cref="ViewFdvSettingExtensions"/>).
/// </summary>
public static class ViewManager
{
    /// <summary>A view is a session working view when it carries a working-view scene state.</summary>
    public static GetSettingsResult GetSettings(View view) =>
        new(DocumentStorage.RetrieveWorkingViewSceneState(view) is not null, view.Name);

    /// <summary>
    /// Element visibility of the view is the host's own (hidden elements, dollhouse); the add-in keeps no other
    /// per-view visibility record, so there is nothing to bring up to date.
    /// </summary>
    public static void UpdateVisibilities(View view)
    {
    }

    /// <summary>Point-cloud visibility of the view is the host's own; nothing is kept by the add-in to bring up to date.</summary>
    public static void UpdatePointCloudVisibilities(View view)
    {
    }

    /// <summary>
    /// A stored position 1..N in <paramref name="orderedPhases"/> is rewritten as that phase's id (when a
    /// transaction is open); -2 ("None") and phase ids stay.
    /// </summary>
    public static void MigrateViewCalcPhases(Document doc, View view, IReadOnlyList<(long PhaseId, string Name)> orderedPhases)
    {
        if (!view.TryGetFdvSetting<long>(FdvKeys.ViewCalcPhase, out var stored)) return;
        if (stored == -2 || orderedPhases.Any(p => p.PhaseId == stored)) return;
        if (stored >= 1 && stored <= orderedPhases.Count)
            view.TrySetFdvSetting(FdvKeys.ViewCalcPhase, orderedPhases[(int)stored - 1].PhaseId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The view's calculation phase; -1 when none is stored.</summary>
    public static ViewCalcPhaseStatus GetViewCalcPhaseStatus(View view) =>
        new(view.TryGetFdvSetting<long>(FdvKeys.ViewCalcPhase, out var stored) ? stored : -1);
}
