using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The fixture-row sets and the host access the fixture commands (IsolationCommands, GenericIes*, FixtureVisibility) read.
/// </summary>
public sealed partial class ProjectViewModel
{
    private ProjectRevitApplication? _application;

    /// <summary>The host, reached through the view model's event pump; null before the pump exists.</summary>
    private ProjectRevitApplication? Application => _revit == null ? null : _application ??= new ProjectRevitApplication(_revit);

    private FixtureRowSets? _fixtureRowSets;

    /// <summary>The loaded fixture rows, as the fixture commands group them.</summary>
    private FixtureRowSets _fixtures => _fixtureRowSets ??= new FixtureRowSets(this);

    /// <summary>The rows without IES photometry ("generic photometry"); null until fixture rows are loaded.</summary>
    private IReadOnlyList<LightingFixtureItem>? GenericPhotometry =>
        _allLightingFixtureItems.Count == 0 ? null : _fixtures.GenericPhotometricLeaves;

    /// <summary>Re-applies the fixture filter so demolished rows match the visibility just written.</summary>
    private void UpdateDemolishedVisibility() => FilterLightingFixtures();

    /// <summary>
    /// The view whose fixture visibility the panel changes: the active view, unless it is a template or a view that
    /// shows no model elements (schedules, sheets, legends, reports).
    /// </summary>
    private static View? GetFixtureVisibilityView(UIDocument uiDoc)
    {
        var view = uiDoc?.ActiveView;
        return view == null || IsUnsupportedFixtureView(view) ? null : view;
    }

    private static bool IsUnsupportedFixtureView(View view) =>
        view.IsTemplate || view is ViewSchedule || view.ViewType is ViewType.Schedule or ViewType.DrawingSheet
            or ViewType.Legend or ViewType.Report or ViewType.ProjectBrowser or ViewType.SystemBrowser
            or ViewType.PanelSchedule or ViewType.ColumnSchedule or ViewType.CostReport or ViewType.LoadsReport
            or ViewType.PresureLossReport or ViewType.SystemsAnalysisReport or ViewType.Internal;

    /// <summary>The type's own preview image from the host (64 px), null when the host has none.</summary>
    internal BitmapSource? TryGetSymbolPreview(FamilySymbol symbol)
    {
        var png = RevitPreviewImageReader.GetPngBytes(symbol, 64, 64);
        if (png == null || png.Length == 0)
            return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(png);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>True when the design replaced this native type: by its definition Guid or by its element id.</summary>
    internal bool IsReplacedRevitGeometryDefinition(FamilySymbol symbol, Guid? vlGuid)
    {
        var identity = _replacedRevitLuminaireIdentity;
        if (identity == null)
            return false;
        return vlGuid.HasValue && identity.DefinitionGuidLabels.ContainsKey(vlGuid.Value)
            || identity.DefinitionIdLabels.ContainsKey(symbol.Id.GetRevitIdValue());
    }

    private sealed partial class UndemolishState
    {
        /// <summary>
        /// The undemolish write (the reverse of DemolishState.WriteDemolition): the fixtures are no longer excluded
        /// from export, with phasing their demolished phase is cleared, and they are shown again in the view.
        /// </summary>
        internal void mhs()
        {
            var usePhasing = this.undemolishScope.owner.UsePhasing;
            foreach (var fi in this.fixtures)
            {
                LuminaireStorage.StoreRevitLuminaireExportExcludedForLightingFixtureFamily(fi, false);
                if (!usePhasing)
                    continue;
                var parameter = fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                if (parameter is { IsReadOnly: false })
                    parameter.Set(ElementId.InvalidElementId);
            }

            if (this.view == null)
                return;
            var hiddenIds = this.fixtures.Select(fi => fi.Id)
                .Where(id => this.elementIdPredicate == null || this.elementIdPredicate(id))
                .ToList();
            if (hiddenIds.Count > 0)
                this.view.UnhideElements(hiddenIds);
        }
    }

    private sealed class FixtureRowSets(ProjectViewModel owner)
    {
        public IReadOnlyList<LightingFixtureItem> AllLightingFixtureLeaves => owner._allLightingFixtureItems;

        public IReadOnlyList<LightingFixtureItem> GenericPhotometricLeaves =>
            owner._allLightingFixtureItems.Where(item => !item.HasIesPhotometry).ToList();
    }
}

/// <summary>Runs host work on the Revit thread through the view model's event pump.</summary>
public sealed class ProjectRevitApplication(RevitEventPump pump)
{
    /// <summary>Runs the work and returns once it ran (the caller reads what the work set).</summary>
    public void RunOnRevitUIThread(Action<UIApplication> action) => pump.RunAsync(action).GetAwaiter().GetResult();

    public Task RunOnRevitUIThreadAsync(Action<UIApplication> action) => pump.RunAsync(action);
}
