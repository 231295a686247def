// The host's part: load the add-in, open a stand-in project, import the design as the designer returns
// it, switch to the analysis view the import made, run the scene commands from the ribbon and print what
// they changed there; then what the export hands the designer back.
// Then what the ribbon's Visual Lighting button makes before it shows the add-in's window (the window
// itself is WPF and not shown here): the shell's view models, its landing page and licence gate.
using AddinExample;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using UI.VisualLighting.Shell;

var host = new StandInHost();
Console.WriteLine($"Add-in start-up: {host.Start()}");

var sample = host.CreateSampleProject();
host.Open(sample.Document);
Console.WriteLine($"Opened '{sample.Document.Title}': {sample.Rooms.Count} rooms, {sample.Luminaires.Count} luminaires, active view {sample.View.Name}");

// The designer sends the design back: the add-in's importer makes its luminaire types, places its
// luminaires, and brings its scenes and results into the project. The user opens the analysis view.
Warp.Import.Importer.ImportDesignerDocument(sample.Document, sample.View, sample.DesignerDocument);
var analysisView = (View3D)sample.Document.GetElement(new ElementId(Revit.Utilities.Warp.Storage.DocumentStorage.RetrieveAnalysisViewId(sample.Document)));
host.Activate(analysisView);
Console.WriteLine("Types made by the import: " + string.Join(", ", sample.Luminaires.GroupBy(l => l.Symbol.Name).Select(g => $"{g.Key} ({g.Count()} placed)")));
PrintView($"Imported design, in its analysis view '{analysisView.Name}'");

host.Click("Accent");
PrintView("After scene 'Accent'");

host.Click("Task lighting");
PrintView("After scene 'Task lighting'");

host.Click("Revit");
PrintView("After scene 'Revit'");

// What the export hands the designer: the placed luminaires as the design's, so its scenes find them.
var exported = VelreBex.Export.Exporter.GetWarpDocument(sample.Document);
var exportedLabels = exported.LuminaireDefinitions.ToDictionary(d => d.Guid, d => d.Label);
Console.WriteLine($"-- Exported for the designer: {exported.LuminaireInstances.Count} luminaires of {exported.LuminaireDefinitions.Count} definitions");
foreach (var scene in exported.SceneDefinitions)
    Console.WriteLine($"   scene '{scene.Name}': " + string.Join(", ", scene.IncludedLuminaireDefinitionSettings.Keys.Select(g => exportedLabels.TryGetValue(g, out var label) ? label : "unresolved")));

// The Visual Lighting button's first click makes the window's services and view models (AddinShell.Open
// then shows the window). Signing in asks for WPF's dispatcher before it starts the bridge; WPF
// (WindowsBase) is not loaded here, so no bridge starts and the add-in stays signed out.
var shell = VisualRevitAddin.Host.GetService<VisualRevitAddin.AddinShell>();
PrintShell("Visual Lighting window made (not shown)");
await shell.Account.LogInAsync();
PrintShell("After 'Sign in' on its Account page");

host.Stop();

void PrintShell(string heading)
{
    var account = shell.Account;
    var open = Enum.GetValues<ShellPage>().Where(p => shell.Pages.ContainsKey(p) && shell.Navigator.CanNavigate(p)).ToList();
    Console.WriteLine($"-- {heading}: lands on {(open.Contains(ShellPage.Export) ? ShellPage.Export : ShellPage.Account)}");
    Console.WriteLine($"   {(account.IsSignedIn ? "signed in" : "signed out")}, licence {(!account.License.HasResult ? "none" : account.IsLicenseBlocked ? "refused" : "granted")}, pages open: {string.Join(", ", open)}");
    if (account.HasAuthError)
        Console.WriteLine($"   sign-in error: {account.AuthErrorMessage}");
}

void PrintView(string heading)
{
    var doc = sample.Document;
    var view = doc.ActiveView;
    Console.WriteLine($"-- {heading} (ribbon shows '{VisualRevitAddin.RibbonManager.SceneDropDown.ItemText}')");
    foreach (var id in view.GetFilters())
        Console.WriteLine($"   filter {doc.GetElement(id).Name}: {(view.GetFilterVisibility(id) ? "shown" : "hidden")}");
    foreach (var luminaire in sample.Luminaires)
    {
        var at = ((LocationPoint)luminaire.Location).Point;
        Console.WriteLine($"   {luminaire.Name} at ({at.X:0}, {at.Y:0}): {(view.IsElementHidden(luminaire) ? "hidden" : "visible")}");
    }
    var results = SpatialFieldManager.GetSpatialFieldManager(view);
    if (results is null || results.Results.Count == 0)
    {
        Console.WriteLine("   no calculation results shown");
        return;
    }
    foreach (var primitive in results.Primitives.Values.Where(p => p.ResultIndex >= 0))
    {
        var values = primitive.Values.Values.Select(v => v.ListOfValues[0]).ToList();
        var known = values.Where(v => !double.IsNaN(v)).ToList();
        Console.WriteLine($"   grid '{results.Results[primitive.ResultIndex].Name}': {values.Count} points, " +
            (known.Count == 0 ? "no value calculated for the scenes shown" : $"{known.Min():0}..{known.Max():0} lx"));
    }
}
