// The host's part: load the add-in, open a stand-in project, run the scene commands from the ribbon and
// print what they changed in the active view, after importing the design as the designer returns it.
using AddinExample;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;

var host = new StandInHost();
Console.WriteLine($"Add-in start-up: {host.Start()}");

var sample = host.CreateSampleProject();
host.Open(sample.Document);
Console.WriteLine($"Opened '{sample.Document.Title}': {sample.Rooms.Count} rooms, {sample.Luminaires.Count} luminaires, active view {sample.View.Name}");
PrintView("Before any scene");

// The designer sends the design back: the add-in's importer brings its scenes and results into the project.
Warp.Import.Importer.ImportDesignerDocument(sample.Document, sample.View, sample.DesignerDocument);
var analysisView = new FilteredElementCollector(sample.Document).OfClass(typeof(View3D)).Cast<View3D>().Single(v => v.Name == "Visual Lighting Analysis");
PrintView("Imported design, in its analysis view", analysisView);

host.Click("Task lighting");
PrintView("After scene 'Task lighting'");

host.Click("Revit");
PrintView("After scene 'Revit'");

host.Stop();

void PrintView(string heading, View? shown = null)
{
    var view = shown ?? sample.View;
    var doc = sample.Document;
    Console.WriteLine($"-- {heading} (ribbon shows '{VisualRevitAddin.RibbonManager.SceneDropDown.ItemText}')");
    foreach (var id in view.GetFilters())
        Console.WriteLine($"   filter {doc.GetElement(id).Name}: {(view.GetFilterVisibility(id) ? "shown" : "hidden")}");
    foreach (var luminaire in sample.Luminaires)
        Console.WriteLine($"   {luminaire.Name}: {(view.IsElementHidden(luminaire) ? "hidden" : "visible")}");
    var results = SpatialFieldManager.GetSpatialFieldManager(view);
    if (results is null || results.Results.Count == 0)
    {
        Console.WriteLine("   no calculation results shown");
        return;
    }
    foreach (var primitive in results.Primitives.Values.Where(p => p.ResultIndex >= 0))
    {
        var values = primitive.Values.Values.Select(v => v.ListOfValues[0]).ToList();
        Console.WriteLine($"   grid '{results.Results[primitive.ResultIndex].Name}': {values.Count} points, {values.Min():0}..{values.Max():0} lx");
    }
}
