using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// Writes the export page's choices to a host view: its detail level, its phase and its phase
/// filter. The async members run on the Revit thread in a transaction of their own.
/// </summary>
public sealed class ExportViewSettingsService
{
    public const string DetailLevelDefault = "Default";
    public const string DetailLevelCoarse = "Coarse";
    public const string DetailLevelMedium = "Medium";
    public const string DetailLevelFine = "Fine";

    /// <summary>The phase filters the page offers: everything, or the phases up to the export phase.</summary>
    public const string ShowAllFilter = "Show All";
    public const string ShowPreviousAndNewFilter = "Show Previous + New";

    private readonly RevitEventPump _revit;

    public ExportViewSettingsService(RevitEventPump revit) => _revit = revit;

    /// <summary>Sets the view's detail level (inside an open transaction); a view whose template governs it is left alone.</summary>
    public void Apply(Document document, View view, string detailLevel)
    {
        var level = ParseDetailLevel(detailLevel);
        if (view.DetailLevel != level && !UI.VisualLighting.Services.Native.RevitSelectedDetailLevelService.IsCustom(view))
            view.DetailLevel = level;
    }

    public Task ApplyDetailLevelAsync(long viewId, string detailLevel) =>
        RunOnViewAsync(viewId, "Visual: Apply detail level", (doc, view) => Apply(doc, view, detailLevel));

    /// <summary>Sets the view's phase to the phase with id <paramref name="phaseId"/> (ids at or below the sentinel are ignored).</summary>
    public Task ApplyPhaseAsync(long viewId, long phaseId)
    {
        if (phaseId <= PhasingParameters.ViewPhaseSentinelId)
            return Task.CompletedTask;
        return RunOnViewAsync(viewId, "Visual: Apply export phase", (_, view) =>
            view.LookupParameter(PhasingParameters.ViewPhase)?.Set(new ElementId(phaseId)));
    }

    /// <summary>Shows only the phases up to the view's phase (<paramref name="filterBefore"/>) or all of them.</summary>
    public Task ApplyPhaseFilterAsync(long viewId, bool filterBefore) =>
        RunOnViewAsync(viewId, "Visual: Apply export phase filter", (doc, view) =>
        {
            var name = filterBefore ? ShowPreviousAndNewFilter : ShowAllFilter;
            var filter = new FilteredElementCollector(doc).OfClass(typeof(PhaseFilter))
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (filter is not null)
                view.LookupParameter(PhasingParameters.ViewPhaseFilter)?.Set(filter.Id);
        });

    /// <summary>Any value other than "Coarse" or "Medium" (the default included) is Fine, as the export reads it.</summary>
    public static ViewDetailLevel ParseDetailLevel(string? detailLevel) => detailLevel switch
    {
        DetailLevelCoarse => ViewDetailLevel.Coarse,
        DetailLevelMedium => ViewDetailLevel.Medium,
        _ => ViewDetailLevel.Fine,
    };

    private Task RunOnViewAsync(long viewId, string transactionName, Action<Document, View> change)
    {
        if (viewId < 0)
            return Task.CompletedTask;
        return _revit.RunAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc?.GetElement(RevitIdHelper.FromLong(viewId)) is not View view)
                return;
            using var tx = new Transaction(doc, transactionName);
            tx.Start();
            change(doc, view);
            tx.Commit();
        });
    }
}
