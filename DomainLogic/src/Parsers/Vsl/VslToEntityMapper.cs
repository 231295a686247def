using System.Drawing;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Project;
using DomainLogic.Services;

namespace DomainLogic.Parsers.Vsl;

/// <summary>
/// Turns the sections read from a legacy .VSL file into project entities: surfaces into meshes
/// with override materials, calculation zones into calc grids, source types into product
/// definitions (from the photometry files stored in the file) and sources into luminaire
/// inserts. Nothing is added to the project here; the caller tracks the returned entities.
/// </summary>
internal sealed class VslToEntityMapper
{
    private readonly Guid drawingId;
    private readonly IProjectData project;
    private readonly ProductDefinitionFactory factory;
    private readonly Action<string> report;

    public VslToEntityMapper(Guid drawingId, IProjectData project, ProductDefinitionFactory factory, Action<string> report)
    {
        this.drawingId = drawingId;
        this.project = project;
        this.factory = factory;
        this.report = report;
    }

    /// <summary>
    /// One flat mesh per surface with at least 3 points, in the order given. Surfaces with the
    /// same colour, reflectance and transmittance share one override material.
    /// </summary>
    public List<Mesh> MapSurfaces(IEnumerable<VslSurface> surfaces, out List<OverrideMaterial> materials)
    {
        var meshes = new List<Mesh>();
        var byKey = new Dictionary<(int, float, float), OverrideMaterial>();
        materials = new List<OverrideMaterial>();
        foreach (var surface in surfaces)
        {
            if (surface.Polygon.Count < 3) continue;

            var key = (surface.Color & 0x00FFFFFF, surface.ReflectanceFront, surface.Transmittance);
            if (!byKey.TryGetValue(key, out var material))
            {
                material = CreateMaterial(surface, byKey.Count + 1);
                byKey[key] = material;
                materials.Add(material);
            }

            var mesh = Mesh.CreateTestMesh(drawingId, surface.Polygon.ToArray());
            mesh.OverrideMaterialId = material.Id;
            meshes.Add(mesh);
        }
        return meshes;
    }

    private static OverrideMaterial CreateMaterial(VslSurface surface, int number)
    {
        // The file keeps colours as 0x00BBGGRR.
        var rgb = surface.Color & 0x00FFFFFF;
        var color = Color.FromArgb(rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF);
        var reflectance = Math.Clamp(surface.ReflectanceFront, 0f, 1f);
        var material = new OverrideMaterial
        {
            Name = $"VSL {number} ({Math.Round(reflectance * 100)}%)",
            Color = color,
        };
        material.VisualReflectance.UserReflectance = reflectance;
        material.VisualReflectance.Transmittance = Math.Clamp(surface.Transmittance, 0f, 1f - reflectance);
        return material;
    }

    /// <summary>
    /// One calc grid per zone with at least 3 vertices, lying in the zone's plane around its
    /// centre, with the zone's spacing, precision and masks.
    /// </summary>
    public List<CalcGrid> MapCalcGrid(List<VslCalcZone> zones)
    {
        var grids = new List<CalcGrid>();
        foreach (var zone in zones)
        {
            if (zone.Vertices.Count < 3) continue;
            try
            {
                var orientation = PlaneOrientation(zone.Normal);
                var basepoint = zone.Center;
                var outline = zone.Vertices.ToList();
                if (outline.Count > 1 && outline[0] == outline[^1]) outline.RemoveAt(outline.Count - 1);
                var local = outline.Select(v => ToLocal(v, basepoint, orientation)).ToList();

                var grid = CalcGrid.CreateCalcGrid(local, basepoint, orientation, 0, drawingId);
                grid.Label = string.IsNullOrWhiteSpace(zone.Name) ? $"Grid {grids.Count + 1}" : zone.Name!.Trim();
                grid.ColumnSpacing = zone.ColumnSpacing;
                grid.RowSpacing = zone.RowSpacing;
                grid.DisplayPrecision = zone.DecimalPlaces;
                grid.GenerateCalcPoints();
                foreach (var mask in zone.MaskBoundaries)
                {
                    if (mask.Count < 3) continue;
                    try
                    {
                        grid.AddMaskingBoundary(mask.Select(v => ToLocal(v, basepoint, orientation)).ToArray());
                    }
                    catch (ArgumentException)
                    {
                        // A mask that misses the grid is left out; the grid is still imported.
                    }
                }
                grids.Add(grid);
            }
            catch (Exception ex)
            {
                report($"Calculation zone '{zone.Name}' skipped: {ex.Message}");
            }
        }
        return grids;
    }

    /// <summary>
    /// Product definitions keyed by source-type index. A source type whose photometry is not in
    /// the file gets no definition, so its sources are skipped. The definitions made are also
    /// returned in <paramref name="definitions"/> for the caller to add.
    /// </summary>
    public Dictionary<int, BaseProductDefinition> MapDefinitions(List<VslSourceType> sourceTypes, Dictionary<string, string> photometry, out List<BaseProductDefinition> definitions)
    {
        var byIndex = new Dictionary<int, BaseProductDefinition>();
        definitions = new List<BaseProductDefinition>();
        var byFile = new Dictionary<string, BaseProductDefinition>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < sourceTypes.Count; i++)
        {
            var type = sourceTypes[i];
            var path = FindPhotometry(type, photometry);
            if (path == null)
            {
                report($"No photometry found for source type '{type.Label ?? type.Name}'");
                continue;
            }
            try
            {
                if (!byFile.TryGetValue(path, out var definition))
                {
                    definition = factory.CreateLuminaire(new ProductFiles(path), false);
                    if (!string.IsNullOrWhiteSpace(type.Label)) definition.Label = type.Label!;
                    else if (!string.IsNullOrWhiteSpace(type.Name)) definition.Label = type.Name!;
                    if (!string.IsNullOrWhiteSpace(type.Description)) definition.Description = type.Description!;
                    if (!string.IsNullOrWhiteSpace(type.Manufacturer)) definition.Manufacturer = type.Manufacturer!;
                    if (!string.IsNullOrWhiteSpace(type.Catalog)) definition.Catalog = type.Catalog!;
                    if (type.LightLossFactor.HasValue) definition.LightLossFactor = type.LightLossFactor.Value;
                    byFile[path] = definition;
                    definitions.Add(definition);
                }
                byIndex[i] = definition;
            }
            catch (Exception ex)
            {
                report($"Source type '{type.Label ?? type.Name}' skipped: {ex.Message}");
            }
        }
        return byIndex;
    }

    private static string? FindPhotometry(VslSourceType type, Dictionary<string, string> photometry)
    {
        foreach (var name in new[] { type.PhotoDataTitle, type.Name, type.Label })
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (photometry.TryGetValue(name!, out var path)) return path;
            var fileName = Path.GetFileName(name!);
            if (!string.IsNullOrWhiteSpace(fileName) && photometry.TryGetValue(fileName, out path)) return path;
        }
        return null;
    }

    /// <summary>
    /// One insert per luminaire of a source, or one for the source itself when it lists none. A
    /// luminaire without its own source type takes the source's.
    /// </summary>
    public List<ProductInsert> MapInserts(List<VslSource> sources, Dictionary<int, BaseProductDefinition> definitions)
    {
        var inserts = new List<ProductInsert>();
        foreach (var source in sources)
        {
            if (source.Luminaires.Count == 0)
            {
                AddInsert(inserts, definitions, source.SourceTypeIndex, source.Location, source.Lcs);
                continue;
            }
            foreach (var luminaire in source.Luminaires)
            {
                var typeIndex = luminaire.HasExplicitSourceType ? luminaire.SourceTypeIndex : source.SourceTypeIndex;
                AddInsert(inserts, definitions, typeIndex, luminaire.Location ?? source.Location, luminaire.Lcs);
            }
        }
        return inserts;
    }

    private void AddInsert(List<ProductInsert> inserts, Dictionary<int, BaseProductDefinition> definitions, int typeIndex, XYZ? location, OrientationMatrix lcs)
    {
        if (location == null || !definitions.TryGetValue(typeIndex, out var definition)) return;
        inserts.Add(new ProductInsert(drawingId)
        {
            Basepoint = location.Value,
            BlockDefinition = definition.Symbol,
            ProductDefinitionId = definition.Id,
            OrientationMatrix = lcs,
        });
    }

    /// <summary>
    /// A frame whose Z is the plane normal; X stays along world X for a horizontal plane and
    /// runs horizontally otherwise.
    /// </summary>
    private static OrientationMatrix PlaneOrientation(XYZ normal)
    {
        var n = normal.Magnitude > 0 ? normal / normal.Magnitude : new XYZ(0, 0, 1);
        if (Math.Abs(n.Z) > 0.999)
        {
            return n.Z > 0 ? new OrientationMatrix() : new OrientationMatrix(new XYZ(1, 0, 0), new XYZ(0, -1, 0), new XYZ(0, 0, -1));
        }
        var u = XYZ.CrossProduct(new XYZ(0, 0, 1), n);
        u = u / u.Magnitude;
        var v = XYZ.CrossProduct(n, u);
        return new OrientationMatrix(u, v, n);
    }

    private static XY ToLocal(XYZ world, XYZ basepoint, OrientationMatrix orientation)
    {
        var local = OrientationMatrix.TransformLocationToLocal(world, basepoint, orientation);
        return new XY(local.X, local.Y);
    }
}
