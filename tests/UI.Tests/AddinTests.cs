/*
 * Drives the add-in inside StandInHost. Each test starts the host, creates and opens a sample
 * project, and stops the host in Dispose. ImportDesign runs the Warp importer on the sample's
 * designer document and activates the analysis view whose id the document storage holds. Most
 * tests start from that view, click ribbon buttons by their text, and check element hiding, view
 * filters and spatial field results. The other tests cover the exporter, the shell's page gating,
 * host document events and extensible storage. Test parallelization is turned off for the assembly
 * because the add-in's state is static.
 */
using AddinExample;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using Turbolift.WarpClasses;
using UI.VisualLighting.Shell;
using VelreBex.Export;
using VelreBex.Revit;

// The add-in keeps its host context, services and ribbon in static state, as in the host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UI.Tests;

/// <summary>
/// xUnit builds this class once per test, so each test gets a freshly started host and a new sample
/// project.
/// </summary>
public sealed class AddinTests : IDisposable
{
    private readonly StandInHost host = new();
    private readonly SampleProject sample;

    public AddinTests()
    {
        // A failed start fails the test in its constructor, before any test body runs.
        Assert.Equal(Result.Succeeded, host.Start());
        sample = host.CreateSampleProject();
        host.Open(sample.Document);
    }

    public void Dispose() => host.Stop();

    /// <summary>The add-in imports the design as the designer returns it; the user opens the analysis view it made.</summary>
    private View ImportDesign(WarpDesignerDocument? design = null)
    {
        // Passing no design imports the sample's own designer document.
        Warp.Import.Importer.ImportDesignerDocument(sample.Document, sample.View, design ?? sample.DesignerDocument);
        // The view id comes back from document storage; the cast fails if that element is not a
        // View.
        var analysisView = (View)sample.Document.GetElement(new ElementId(Revit.Utilities.Warp.Storage.DocumentStorage.RetrieveAnalysisViewId(sample.Document)));
        // Activation matters because the ribbon commands act on the active view.
        host.Activate(analysisView);
        return analysisView;
    }

    [Fact]
    public void SceneCommand_ShowsTheScenesLuminairesAndGridsInTheActiveView()
    {
        var view = ImportDesign();
        host.Click("Task lighting");

        Assert.Equal(new[] { false, false, true, true }, sample.Luminaires.Select(view.IsElementHidden));
        var results = SpatialFieldManager.GetSpatialFieldManager(view)!;
        // Assert.Single requires exactly one primitive in the view.
        var primitive = Assert.Single(results.Primitives.Values);
        var grid = sample.DesignerDocument.CalcGrids[0];
        var scene = sample.DesignerDocument.SceneDefinitions[0];
        // Each point's value is looked up by the scene Id as a string and compared in point order
        // with the first entry of each field value.
        Assert.Equal(grid.CalcPoints!.Select(p => (double)p!.Value[scene.Id.ToString()]), primitive.Values!.Values.Select(v => v.ListOfValues[0]));
        Assert.Equal("Task lighting", VisualRevitAddin.RibbonManager.SceneDropDown.ItemText);
    }

    [Fact]
    public void SceneCommand_OnAViewThatShowsAScene_SwitchesTheImportsFilters()
    {
        // The analysis view shows "Task lighting" (A) through the import's filters; "Accent" is B alone.
        var view = ImportDesign();
        host.Click("Accent");

        Assert.Equal(new[] { true, true, false, false }, sample.Luminaires.Select(view.IsElementHidden));
        // After the switch, the view carries both definition filters A and B plus the Revit
        // fixtures filter; the names are sorted before comparing, so their order does not matter.
        Assert.Equal(new[] { "A", "B", "Revit Lighting Fixtures" }, view.GetFilters().Select(id => sample.Document.GetElement(id).Name).Order());
    }

    [Fact]
    public void VisualLightingButton_HasTheShellBehindIt_GatedWhileSignedOut()
    {
        // What the ribbon's Visual Lighting button makes before it shows the window (which is WPF).
        var button = host.UiApplication.GetRibbonPanels(StandInHost.TabName).SelectMany(p => p.GetItems()).OfType<PushButton>()
            .Single(b => b.ItemText == VisualRevitAddin.AddinShell.Feature);
        // The button is bound by the command's class name, so renaming that class breaks the
        // ribbon link.
        Assert.Equal(typeof(VisualRevitAddin.Commands.OpenVisualLightingCommand).FullName, button.ClassName);
        var shell = VisualRevitAddin.Host.GetService<VisualRevitAddin.AddinShell>();

        Assert.False(shell.Account.IsSignedIn);
        // Of the six pages, signed-out navigation reaches only Export, Account and Settings.
        Assert.Equal(new[] { ShellPage.Project, ShellPage.Export, ShellPage.Account, ShellPage.Settings, ShellPage.BridgeManager, ShellPage.Log }.Order(), shell.Pages.Keys.Order());
        Assert.Equal(new[] { ShellPage.Export, ShellPage.Account, ShellPage.Settings },
            shell.Pages.Keys.Where(shell.Navigator.CanNavigate).Order());
    }

    [Fact]
    public void AddinsOwnLog_IsShownOnTheLogPage()
    {
        // Opening the project activated its 3D view; the host event router logged it.
        var log = VisualRevitAddin.Host.GetService<VisualRevitAddin.Core.Logging.ObservableLogger>().LogEntriesString;
        Assert.Contains($"[ViewActivated] view={sample.View.Id.Value} type=ThreeD", log);
    }

    [Fact]
    public void HostDocumentEvents_ReachTheAddin_OpeningStartsTheSessionAndClosingEndsIt()
    {
        // The start subscribed the host event router: a project opened starts the session from what it keeps.
        var other = host.CreateSampleProject().Document;
        // Gives the second project a path different from the first sample's path.
        other.PathName = Path.ChangeExtension(other.PathName, ".annex.rvt");
        // The mode is stored before opening, so the session can read it when the document opens.
        Revit.Utilities.Warp.Storage.DocumentStorage.PersistGlobalAnalysisDisplayMode(other, "Heat Map");
        host.Open(other);
        var session = VisualRevitAddin.Host.GetService<VisualRevitAddin.AddinShell>().DocumentSession;
        Assert.Equal("Heat Map", session.GlobalAnalysisDisplayMode);

        // Closing returns true and resets the session's mode to an empty string.
        Assert.True(host.Application.RaiseDocumentClosing(other));
        Assert.Equal(string.Empty, session.GlobalAnalysisDisplayMode);
    }

    [Fact]
    public void RevitSceneCommand_HidesVisualLuminairesAndClearsResults()
    {
        var view = ImportDesign();
        host.Click("Task lighting");
        // The Revit button hides every imported luminaire and removes all spatial results.
        host.Click("Revit");

        Assert.All(sample.Luminaires, l => Assert.True(view.IsElementHidden(l)));
        Assert.Empty(SpatialFieldManager.GetSpatialFieldManager(view)!.Results);
    }

    [Fact]
    public void Exporter_TurnsTheDocumentIntoTheBridgesWarpRevitDocument_WithTheImportedLuminairesAsTheDesigns()
    {
        ImportDesign();
        // The sample view is made active again after the import, so the export's CurrentViewId is
        // that view's id.
        host.Activate(sample.View);
        var warpDocument = Exporter.GetWarpDocument(sample.Document);

        Assert.Equal(new[] { "Office", "Meeting" }, warpDocument.SpatialElements.Select(s => s.Name));
        Assert.Equal(sample.View.Id.Value, warpDocument.CurrentViewId);
        Assert.Equal(sample.DesignerDocument.LuminaireInstances.Select(i => i.LuminaireDefinitionGuid), warpDocument.LuminaireInstances.Select(i => i.LuminaireDefinitionGuid));
        Assert.Equal(sample.DesignerDocument.LuminaireDefinitions.Select(d => d.Guid), warpDocument.LuminaireDefinitions.Select(d => d.Guid));
        // Each scene names the design's definitions, which the export now carries.
        Assert.Equal(sample.DesignerDocument.SceneDefinitions.Select(s => s.Id), warpDocument.SceneDefinitions.Select(s => s.Id));
        // Every luminaire Guid that a scene's settings name must be among the exported
        // definitions.
        Assert.All(warpDocument.SceneDefinitions.SelectMany(s => s.IncludedLuminaireDefinitionSettings.Keys),
            guid => Assert.Contains(warpDocument.LuminaireDefinitions, d => d.Guid == guid));
        // Serializing, deserializing and serializing again must give the same text.
        Assert.Equal(warpDocument.Serialize(), WarpRevitDocument.Deserialize(warpDocument.Serialize()).Serialize());
    }

    [Fact]
    public void Importer_ShowsOnlyGridsOfTheSceneAndMarksMissingValues()
    {
        var designerDoc = sample.DesignerDocument;
        var scene = designerDoc.SceneDefinitions[0];
        // Emptying the first point's values leaves it with no value for any scene.
        designerDoc.CalcGrids[0].CalcPoints![0]!.Value.Clear();
        var other = new WarpSceneDefinition { Id = Guid.NewGuid(), Name = "Empty" };

        // A scene that no grid point has values for produces no results at all.
        VelreBex.Import.Importer.ViewImportCalcGrids(sample.View, designerDoc, other);
        Assert.Empty(SpatialFieldManager.GetSpatialFieldManager(sample.View)!.Results);

        VelreBex.Import.Importer.ViewImportCalcGrids(sample.View, designerDoc, scene);
        var values = SpatialFieldManager.GetSpatialFieldManager(sample.View)!.Primitives.Values.Single().Values!.Values;
        // The point with no value is shown as -1.0.
        Assert.Equal(-1.0, values[0].ListOfValues[0]);
    }

    [Fact]
    public void WarpImporter_BringsTheDesignsScenesAndGridsBackIntoTheDocument()
    {
        var designerDoc = sample.DesignerDocument;
        var grid = designerDoc.CalcGrids[0];
        var scene = designerDoc.SceneDefinitions[0];
        var userFilters = sample.View.GetFilters().ToList();
        // Captured before the import so the end of the test can prove the user's view is
        // untouched; ?. covers a view that has no field manager.
        var userResults = SpatialFieldManager.GetSpatialFieldManager(sample.View)?.Results.Count;

        var analysisView = ImportDesign();

        // The design is kept in the project, and each scene gets its own analysis view.
        Assert.Equal(designerDoc.SceneDefinitions.Select(s => s.Id), Revit.Utilities.Warp.Storage.DocumentStorage.RetrieveDesignerDocFromDataStorage(sample.Document)!.SceneDefinitions.Select(s => s.Id));
        // The view name is built from the scene name.
        Assert.Equal("Visual Lighting Analysis (Task lighting)", analysisView.Name);
        Assert.Equal(Revit.Utilities.Visual.VisualLightingViewKind.AnalysisResultView, Revit.Utilities.Visual.VisualLightingViewHelper.ClassifyView(analysisView));
        // It shows the scene's luminaires (A) through the definition filters, not B nor the Revit ones.
        Assert.Equal(new[] { false, false, true, true }, sample.Luminaires.Select(analysisView.IsElementHidden));
        // And the grid's calculated values for the scene.
        var results = SpatialFieldManager.GetSpatialFieldManager(analysisView)!;
        // The single result is named after the grid, followed by "Total Illuminance".
        Assert.Equal("Office workplane - Total Illuminance", Assert.Single(results.Results).Name);
        Assert.Equal(grid.CalcPoints!.Select(p => (double)p!.Value[scene.Id.ToString()]),
            results.Primitives.Values.SelectMany(p => p.Values!.Values).Select(v => v.ListOfValues[0]));
        // The user's own view is left as it was.
        Assert.Equal(userResults, SpatialFieldManager.GetSpatialFieldManager(sample.View)?.Results.Count);
        Assert.Equal(userFilters, sample.View.GetFilters());
    }

    [Fact]
    public void WarpImporter_MakesANewDefinitionsTypeLuminairesAndFilter()
    {
        ImportDesign();
        var design = sample.DesignerDocument;
        var pendant = new WarpLuminaireDefinition { Guid = Guid.NewGuid(), Label = "C", Catalog = "Pendant C" };
        design.LuminaireDefinitions.Add(pendant);
        design.LuminaireInstances.Add(new WarpLuminaireInstance { LuminaireDefinitionGuid = pendant.Guid, Transform = { Origin = new WarpXYZ(10, 12, 8) } });

        // Importing the same design again must add only the new definition's type and instance.
        ImportDesign(design);

        // The importer sets pendant.ID to the new type's element id.
        var type = Assert.IsType<FamilySymbol>(sample.Document.GetElement(new ElementId(pendant.ID)));
        // The type takes the catalog name, and its "Visual Luminaire C" parameter holds 1.
        Assert.Equal(("Pendant C", 1), (type.Name, type.LookupParameter("Visual Luminaire C")!.AsInteger()));
        // The earlier luminaires are placed once, the new one where the design has it, each with its Warp instance.
        Assert.Equal(design.LuminaireInstances.Select(i => i.Guid), sample.Luminaires.Select(l => ExtensibleStorage.RetrieveWarpLuminaireInstance(l)!.Guid));
        // The new luminaire stands at the design's origin, 10, 12, 8.
        Assert.True(((LocationPoint)sample.Luminaires.Single(l => l.Symbol == type).Location).Point.IsAlmostEqualTo(new XYZ(10, 12, 8)));
        Assert.Contains(Warp.Import.Importer.GetExistingLuminaireFilters(design), f => f.Key == pendant.Guid && f.Value.Name == "C");
    }

    [Fact]
    public void WarpImporter_MakesTheTypesFromAMetricInstallsTemplates()
    {
        // Empty files with the metric template names, set below as the application's family
        // template path.
        var metric = Directory.CreateTempSubdirectory("metric-templates-").FullName;
        foreach (var template in new[] { "Metric Generic Model.rft", "Metric Lighting Fixture.rft" })
            File.WriteAllText(Path.Combine(metric, template), string.Empty);
        host.Application.FamilyTemplatePath = metric;

        ImportDesign();

        // Each definition must still end up with a FamilySymbol.
        Assert.All(sample.DesignerDocument.LuminaireDefinitions, d => Assert.IsType<FamilySymbol>(sample.Document.GetElement(new ElementId(d.ID))));
    }

    [Fact]
    public void ExtensibleStorage_KeepsTheDesignerDocumentOnlyWhenStoredInATransaction()
    {
        var projectInfo = sample.Document.ProjectInformation;
        // Storing outside a transaction returns false and leaves nothing to read back.
        Assert.False(ExtensibleStorage.StoreWarpDesignerDocument(sample.DesignerDocument, projectInfo));
        Assert.Null(ExtensibleStorage.RetrieveWarpDesignerDocument(projectInfo));

        using (var t = new Transaction(sample.Document, "Store"))
        {
            t.Start();
            Assert.True(ExtensibleStorage.StoreWarpDesignerDocument(sample.DesignerDocument, projectInfo));
            t.Commit();
        }

        // Once stored inside a committed transaction, the document reads back with the same scene
        // names and point count.
        var stored = ExtensibleStorage.RetrieveWarpDesignerDocument(projectInfo);
        Assert.Equal(sample.DesignerDocument.SceneDefinitions.Select(s => s.Name), stored.SceneDefinitions.Select(s => s.Name));
        Assert.Equal(sample.DesignerDocument.CalcGrids[0].CalcPoints!.Length, stored.CalcGrids[0].CalcPoints!.Length);
    }
}
