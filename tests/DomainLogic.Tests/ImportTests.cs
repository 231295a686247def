/*
 * Imports CAD documents into a fresh designer drawing and checks what arrives. FloorDocument
 * builds a small document whose element, mesh, level, category and material are tied together by
 * numeric ids. After ParseRevit, those links show up as the drawing entities' own Ids. A second
 * test writes a design with two luminaire types through WarpRevitDocumentSerializer, turns it into
 * bytes and back, and parses it into another designer. The last test expects the engine input
 * parser to throw FileNotFoundException on an empty folder.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using Turbolift.WarpClasses;

namespace DomainLogic.Tests;

public class ImportTests
{
    /// <summary>
    /// A document as the CAD add-in sends it: a level, a category, a material and one floor
    /// element whose mesh is two triangles.
    /// </summary>
    internal static WarpRevitDocument FloorDocument()
    {
        // The element points to level 11 and category 22, and its mesh to material 33. The
        // triangles 0-1-2 and 0-2-3 share a diagonal and cover the 10 by 8 rectangle, with one
        // upward normal.
        var doc = new WarpRevitDocument();
        doc.Metadata.Title = "Office";
        doc.Metadata.Transform = WarpTransform.Identity();
        doc.Levels.Add(new WarpLevel { RevitId = 11, Name = "Level 1", Elevation = 0 });
        doc.Categories.Add(new WarpCategory { RevitId = 22, Name = "Floors" });
        doc.Materials.Add(new WarpMaterial { RevitId = 33, Name = "Carpet", Reflectance = 0.2f });
        var mesh = new WarpMesh { RevitMaterialId = 33, NormalDistributions = WarpMeshNormalDistributions.OnePerFace };
        mesh.Normals.Add(new WarpXYZ(0, 0, 1));
        mesh.Vertices.AddRange([new WarpXYZ(0, 0, 0), new WarpXYZ(10, 0, 0), new WarpXYZ(10, 8, 0), new WarpXYZ(0, 8, 0)]);
        mesh.Triangles.Add(new WarpTriangle { Indices = [0, 1, 2] });
        mesh.Triangles.Add(new WarpTriangle { Indices = [0, 2, 3] });
        var floor = new WarpElement { Id = 44, Name = "Floor", CategoryId = 22, RevitLevelId = 11 };
        floor.Geometries.Meshes.Add(mesh);
        doc.Elements.Add(floor);
        return doc;
    }

    [Fact]
    public async Task A_CAD_document_is_imported_into_the_drawing()
    {
        var d = new Designer();

        await d.Drawing.ParseRevit(FloorDocument());

        var mesh = Assert.Single(d.Project.GetDrawingEntityType<Mesh>(d.Drawing.DrawingId));
        Assert.Equal(4, mesh.Vertices.Length);
        Assert.Equal(10, mesh.Vertices.Max(v => v.X), 6);
        var category = Assert.Single(d.All<Category>());
        Assert.Equal("Floors", category.Label);
        // The mesh's category and material ids are the drawing's own entity Ids, not the 22 and 33
        // used in the document.
        Assert.Equal(category.Id, mesh.RevitCategoryId);
        var material = Assert.Single(d.All<Material>());
        Assert.Equal("Carpet", material.Name);
        Assert.Equal(material.Id, mesh.RevitMaterialId);
        Assert.Equal("Level 1", Assert.Single(d.All<Level>()).Name);
    }

    [Fact]
    public async Task A_design_with_two_luminaire_types_comes_back_from_the_CAD_document()
    {
        var d = new Designer();
        // The second photometric text differs in one line, so the two files load as two product
        // types. Each type is placed at x and at x+2, giving 4 luminaires.
        foreach (var (ies, x) in new[] { (Designer.Ies, 4.0), (Designer.Ies.Replace("0.6 0.6 0", "1.2 0.3 0"), 12.0) })
        {
            // WriteIes supplies a path, which is then overwritten with this pass's text.
            var path = d.WriteIes();
            File.WriteAllText(path, ies);
            var product = d.Drawing.AddProduct(new DomainLogic.Services.ProductFiles(path));
            d.Drawing.StartCommand("placeluminaire", new Dictionary<string, object> { ["luminaire"] = product.Id });
            d.Drawing.PointSelected(Designer.At(x, 5));
            d.Drawing.PointSelected(Designer.At(x + 2, 5));
            d.Drawing.CancelCommand();
        }
        // Written as the designer writes it for the CAD document, handed back as bytes.
        var written = new DomainLogic.Serializers.WarpRevitDocumentSerializer().Serialize(d.Project, d.Drawing.DrawingId);

        var back = new Designer();
        // The fresh designer starts empty, so both product types and all four inserts must come
        // from the document.
        await back.Drawing.ParseRevit(WarpRevitDocument.Deserialize(written.Serialize()));

        Assert.Equal(2, back.All<DomainData.Entity.Products.BaseProductDefinition>().Length);
        Assert.Equal(4, back.Project.GetDrawingEntityType<ProductInsert>(back.Drawing.DrawingId).Count());
    }

    [Fact]
    public void An_engine_folder_without_its_input_file_fails_the_parse()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var parser = new DomainLogic.Parsers.EngineInputParser(new Progress<DomainData.Project.ProgressData>());
            Assert.Throws<FileNotFoundException>(() => parser.ParseFile("EngineInput", folder, Guid.NewGuid()));
        }
        finally
        {
            // The temporary folder is deleted, without recursion, whether or not the assertion
            // passed.
            Directory.Delete(folder);
        }
    }
}
