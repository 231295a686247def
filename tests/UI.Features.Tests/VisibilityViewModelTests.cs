using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging.Abstractions;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Services;
using Xunit;

namespace UI.Features.Tests;

// The host stand-in keeps its running application in a static (external events go to the last one
// made), so these tests run alone, not beside other tests that make a host application.
[CollectionDefinition(nameof(VisibilityViewModelTests), DisableParallelization = true)]
public class VisibilityHostCollection;

[Collection(nameof(VisibilityViewModelTests))]
public class VisibilityViewModelTests
{
    private readonly string _settingsDir = Directory.CreateTempSubdirectory("ui-part3-visibility-").FullName;

    // A stand-in document with its 3D view active: two walls, a window (one type), a plant; the visibility
    // page's view model with the add-in's services, its tree read from that view.
    private async Task<(UIApplication App, View3D View, VisibilityViewModel Vm)> OpenAsync()
    {
        var document = new Document("Office");
        var app = new UIApplication(new Application());
        var view = document.AddElement(new View3D { Name = "{3D}" });
        var window = document.AddElement(new FamilySymbol { Name = "Window 1200" });
        void Add(BuiltInCategory category, ElementId typeId = null) => document.AddElement(new FamilyInstance
        {
            Category = Category.GetCategory(document, category), TypeId = typeId ?? ElementId.InvalidElementId
        });
        Add(BuiltInCategory.OST_Walls);
        Add(BuiltInCategory.OST_Walls);
        Add(BuiltInCategory.OST_Windows, window.Id);
        Add(BuiltInCategory.OST_Planting);
        document.ActiveView = view;
        app.OpenAndActivate(document);

        RevitEventPump.Start();   // as the add-in's start does (an earlier test class may have shut the add-in down)
        var pump = new RevitEventPump("visibility-test");
        var service = new VisibilityRevitService(pump);
        var vm = new VisibilityViewModel(service, new AppearanceService(Path.Combine(_settingsDir, "settings.json")),
            pump, null, NullLogger<VisibilityViewModel>.Instance);
        vm.InitializeExternalEvents();

        var reading = service.GetLoadContextAsync(document);
        app.RaiseIdling();
        vm.ApplyLoadContext(await reading);
        return (app, view, vm);
    }

    private static RevitCategoryDisplayItem Row(VisibilityViewModel vm, BuiltInCategory category) =>
        vm.FilteredCategories.Single(c => c.BuiltInCategory == category);

    private static bool Hidden(View view, BuiltInCategory category) => view.GetCategoryHidden(new ElementId(category));

    [Fact]
    public async Task A_visibility_preset_is_applied_to_the_view()
    {
        var (app, view, vm) = await OpenAsync();
        Assert.Equal(3, vm.FilteredCategories.Count);
        Assert.Equal(2, Row(vm, BuiltInCategory.OST_Walls).InstanceCount);
        Assert.Equal("Window 1200", Row(vm, BuiltInCategory.OST_Windows).Children.Single().Children.Single().Name);

        Row(vm, BuiltInCategory.OST_Planting).Mode = VisibilityMode.Off;
        Row(vm, BuiltInCategory.OST_Windows).Mode = VisibilityMode.Simplify;
        await vm.ApplyPendingPresetAsync();
        app.RaiseIdling();

        Assert.True(Hidden(view, BuiltInCategory.OST_Planting));
        Assert.False(Hidden(view, BuiltInCategory.OST_Windows));   // Simplify still shows
        Assert.False(Hidden(view, BuiltInCategory.OST_Walls));
        Assert.True(vm.HasVisibilityChanges);
    }

    [Fact]
    public async Task Cycling_a_category_to_off_hides_it_and_reports_the_speedup()
    {
        var (app, view, vm) = await OpenAsync();
        var plant = Row(vm, BuiltInCategory.OST_Planting);
        SpeedupChangedEventArgs raised = null;
        vm.SpeedupChanged += (_, e) => raised = e;

        await vm.ToggleCategoryMode(plant);                      // On -> Simplify: visible, nothing written
        Assert.Equal(VisibilityMode.Simplify, plant.Mode);
        Assert.Equal(SpeedupDirection.Increase, raised.ExportDirection);
        await vm.ToggleCategoryMode(plant);                      // -> BlockingOnly
        var hiding = vm.ToggleCategoryMode(plant);               // -> Off: written to the view
        app.RaiseIdling();
        await hiding;

        Assert.Equal(VisibilityMode.Off, plant.Mode);
        Assert.False(plant.IsVisible);
        Assert.True(Hidden(view, BuiltInCategory.OST_Planting));
        Assert.Equal(WarpCategoryCalcOverride.Exclude, vm.GetActiveVisualFilterOverrides()[plant.CategoryId]);
        Assert.False(vm.GetActiveVisualFilterOverrides().ContainsKey(Row(vm, BuiltInCategory.OST_Walls).CategoryId));
    }
}
