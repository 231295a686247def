// The CAD host's part for the example and the tests: starts the add-in as the host does (its
// IExternalApplication with a UIControlledApplication), opens a stand-in project with two rooms, a level
// and a 3D view, switches views and clicks ribbon buttons. Everything the add-in does after that is its
// own code running on stubs/Revit.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Turbolift.WarpClasses;
using VisualRevitAddin;

namespace AddinExample;

public sealed class StandInHost
{
    public const string TabName = "Visual Lighting";

    public StandInHost()
    {
        var folder = Directory.CreateTempSubdirectory("visual-addin-").FullName;
        SharedParameterFile = Path.Combine(folder, "SharedParameters.txt");
        File.WriteAllText(SharedParameterFile, "# This is a Revit shared parameter file.\n*META\tVERSION\tMINVERSION\nMETA\t2\t1\n");
        // The family templates the host installs (the import makes the designer's luminaire families from them).
        foreach (var template in new[] { "Generic Model.rft", "Lighting Fixture.rft" })
            File.WriteAllText(Path.Combine(folder, template), string.Empty);
        Application = new Application { SharedParametersFilename = SharedParameterFile, FamilyTemplatePath = folder };
        UiApplication = new UIApplication(Application);
        Addin = new AddinApplication();
        ControlledApplication = new UIControlledApplication(UiApplication);
    }

    public string SharedParameterFile { get; }
    public Application Application { get; }
    public UIApplication UiApplication { get; }
    public UIControlledApplication ControlledApplication { get; }
    public AddinApplication Addin { get; }

    /// <summary>The host loads the add-in at start-up.</summary>
    public Result Start() => Addin.OnStartup(ControlledApplication);

    public void Stop() => Addin.OnShutdown(ControlledApplication);

    /// <summary>The user opens a document; it becomes active with its 3D view.</summary>
    public void Open(Document document) => UiApplication.OpenAndActivate(document);

    /// <summary>The user switches to a view of the active document.</summary>
    public void Activate(View view) => UiApplication.ActivateView(view);

    /// <summary>The user picks an entry of the add-in's dropdown, found by its text, and the host runs its command.</summary>
    public void Click(string itemText)
    {
        var dropdown = UiApplication.GetRibbonPanels(TabName).SelectMany(p => p.GetItems()).OfType<PulldownButton>().First();
        var button = dropdown.GetItems().First(b => b.Visible && b.ItemText == itemText);
        var item = Autodesk.Windows.ComponentManager.Ribbon.FindItem(button) as Autodesk.Windows.RibbonCommandItem;
        item!.CommandHandler.Execute(null);
    }

    /// <summary>
    /// A project with a level, two rooms and a 3D view (active), and the design the designer sends
    /// back for it (not yet imported): two luminaire definitions, A and B, two luminaires each, a
    /// scene showing A only with a calculation grid over the first room, and a scene showing B only.
    /// </summary>
    public SampleProject CreateSampleProject()
    {
        var doc = new Document("Office") { Application = Application, PathName = Path.Combine(Path.GetDirectoryName(SharedParameterFile)!, "Office.rvt") };
        var sample = new SampleProject { Document = doc };
        using (var t = new Transaction(doc, "Build stand-in project"))
        {
            t.Start();
            var level = Level.Create(doc, 0);
            level.Name = "Level 1";
            sample.Rooms.Add(AddRoom(doc, level, "101", "Office", 0, 0, 20, 15));
            sample.Rooms.Add(AddRoom(doc, level, "102", "Meeting", 20, 0, 35, 15));

            // The view types and a text type every project has.
            foreach (var viewFamily in new[] { ViewFamily.ThreeDimensional, ViewFamily.FloorPlan, ViewFamily.CeilingPlan })
                doc.AddElement(new ViewFamilyType { Name = viewFamily.ToString(), ViewFamily = viewFamily });
            doc.AddElement(new TextNoteType { Name = "3/32\" Arial" });
            var view = doc.AddElement(new View3D { Name = "{3D}" });
            doc.ActiveView = view;
            sample.View = view;

            sample.DesignerDocument = CreateDesignerDocument(sample.Rooms[0]);
            t.Commit();
        }
        return sample;
    }

    private static Room AddRoom(Document doc, Level level, string number, string name, double x0, double y0, double x1, double y1)
    {
        var room = doc.AddElement(new Room
        {
            Name = name,
            Number = number,
            LevelId = level.Id,
            Area = (x1 - x0) * (y1 - y0),
            Category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms),
            Location = new LocationPoint(new XYZ((x0 + x1) / 2, (y0 + y1) / 2, 0)),
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, y0, 0), Max = new XYZ(x1, y1, 10) },
        });
        var corners = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
        room.Boundary.Add(Enumerable.Range(0, 4).Select(i => new BoundarySegment(Line.CreateBound(corners[i], corners[(i + 1) % 4]), ElementId.InvalidElementId)).ToList());
        return room;
    }

    private static WarpDesignerDocument CreateDesignerDocument(Room room)
    {
        var definitionA = new WarpLuminaireDefinition { Guid = Guid.NewGuid(), Label = "A", Catalog = "Downlight A", Description = "Downlight A" };
        var definitionB = new WarpLuminaireDefinition { Guid = Guid.NewGuid(), Label = "B", Catalog = "Downlight B", Description = "Downlight B" };
        var scene = new WarpSceneDefinition { Id = Guid.NewGuid(), Name = "Task lighting", DisplayValues = PointValueTypes.TotalIlluminance };
        scene.IncludedLuminaireDefinitionSettings[definitionA.Guid] = new WarpSceneLuminaireParameters();
        var accent = new WarpSceneDefinition { Id = Guid.NewGuid(), Name = "Accent", DisplayValues = PointValueTypes.TotalIlluminance };
        accent.IncludedLuminaireDefinitionSettings[definitionB.Guid] = new WarpSceneLuminaireParameters();
        var grid = new WarpCalcGrid { Guid = Guid.NewGuid(), Label = room.Name + " workplane", CalcStatus = CalcStatus.CALCULATED, ShowPoints = true, ShowValues = true };
        grid.ValueDescriptions.Add(new WarpGridPointValueDescription { Name = "Total Illuminance", Description = "lx", Type = PointValueTypes.TotalIlluminance });
        var box = room.BoundingBox;
        var points = new List<WarpCalcPoint>();
        for (double x = box.Min.X + 2.5; x < box.Max.X; x += 5)
            for (double y = box.Min.Y + 2.5; y < box.Max.Y; y += 5)
            {
                var point = new WarpCalcPoint { Included = true, Location = new WarpXYZ(x, y, 2.5) };
                point.Value[scene.Id.ToString()] = (float)(300 + 10 * x - 5 * y);
                points.Add(point);
            }
        grid.CalcPoints = points.ToArray();
        scene.IncludedCalcAreas.Add(grid.Guid);

        var designerDoc = new WarpDesignerDocument();
        designerDoc.LuminaireDefinitions.Add(definitionA);
        designerDoc.LuminaireDefinitions.Add(definitionB);
        foreach (var (definition, x, y) in new[] { (definitionA, 5.0, 5.0), (definitionA, 15.0, 10.0), (definitionB, 25.0, 5.0), (definitionB, 30.0, 10.0) })
            designerDoc.LuminaireInstances.Add(new WarpLuminaireInstance { LuminaireDefinitionGuid = definition.Guid, Transform = { Origin = new WarpXYZ(x, y, 9) } });
        designerDoc.SceneDefinitions.Add(scene);
        designerDoc.SceneDefinitions.Add(accent);
        designerDoc.CalcGrids.Add(grid);
        return designerDoc;
    }
}

/// <summary>The stand-in project and what it holds.</summary>
public sealed class SampleProject
{
    public Document Document { get; init; } = null!;
    public View3D View { get; set; } = null!;
    public List<Room> Rooms { get; } = new();
    /// <summary>The project's luminaires (the import places the design's).</summary>
    public IList<FamilyInstance> Luminaires => Revit.Utilities.Revit.ElementCollectors.GetLightingFixtureInstances(Document);
    public WarpDesignerDocument DesignerDocument { get; set; } = null!;
}
