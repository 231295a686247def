using System.Linq;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.ViewModels;
using VelreBex.Revit;
using Xunit;

namespace UI.Features.Tests;

public class MaterialViewModelTests
{
    [Fact]
    public void Materials_page_lists_the_materials_of_the_views_visible_elements()
    {
        var document = new Document("Office");
        var view = document.AddElement(new View3D { Name = "{3D}" });
        Material Material(string name, byte grey, int transparency = 0)
        {
            var material = document.AddElement(new Material { Name = name, Color = new Color(grey, grey, grey), Transparency = transparency });
            return material;
        }
        var plaster = Material("Plaster", 255);
        var glass = Material("Glass", 0, transparency: 80);
        var carpet = Material("Carpet", 128);
        var hiddenOnly = Material("Ceiling tile", 200);
        Material("Unused", 10);
        Wall Wall(params Material[] materials)
        {
            var wall = document.AddElement(new Wall());
            wall.MaterialIds.AddRange(materials.Select(m => m.Id));
            return wall;
        }
        Wall(plaster, glass);
        Wall(plaster);
        var hidden = Wall(hiddenOnly);
        document.AddElement(new Floor()).MaterialIds.Add(carpet.Id);
        using (var t = new Transaction(document, "setup"))
        {
            t.Start();
            view.HideElements(new[] { hidden.Id });
            // Visual® Lighting wrote its own reflectance back onto the carpet.
            ExtensibleStorage.StoreWarpMaterial(new WarpMaterial { Name = "Carpet", Reflectance = 0.3f }, carpet);
            t.Commit();
        }

        var rows = MaterialViewModel.ReadVisibleMaterials(view);

        Assert.Equal(new[] { ("Carpet", 1), ("Glass", 1), ("Plaster", 2) }, rows.Select(r => (r.Name, r.ElementCount)));
        var carpetRow = rows[0];
        Assert.True(carpetRow.HasWarpMaterial);
        Assert.Equal(0.3, carpetRow.Reflectance, 3);
        var glassRow = rows[1];
        Assert.False(glassRow.HasWarpMaterial);
        Assert.Equal(0.8, glassRow.Transmittance, 3);   // host transparency in percent
        Assert.Equal(0.0, glassRow.Reflectance, 3);     // black glass reflects nothing
        Assert.Equal(1.0, rows[2].Reflectance, 3);      // white plaster
    }
}
