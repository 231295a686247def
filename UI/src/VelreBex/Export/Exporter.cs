/*
 * Converts host-model objects into the bridge's Warp types, mostly through stateless static
 * functions that copy each field and turn element ids into long values, with -1 for a missing id.
 * A full document export goes to a new LegacyExporter, which receives the logger kept in the one
 * static field, so SetLogger has to run before an export for that export to get a logger. Element
 * conversion runs from ConvertElement through AddGeometry, ResolveFace, ConvertMesh and
 * ResolveCurve, and each geometry object lands in the list for its kind. The luminaire passes walk
 * the lighting fixtures and share the document's definition list, and GetLuminairesLabel then
 * fills in labels that were left empty.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using Turbolift.WarpClasses;
using VelreBex.Revit;

namespace VelreBex.Export;

/// <summary>
/// Turns the host's document into the WarpRevitDocument the bridge carries: the entry points and the
/// element, view, material and geometry conversions that <see cref="LegacyExporter"/> and the export
/// contexts call. Ids travel as the host's long id values.
/// </summary>
public static class Exporter
{
    /// <summary>
    /// Shared by every call in the process and handed unchanged to each LegacyExporter; it stays
    /// null until SetLogger runs.
    /// </summary>
    private static ILogger? logger;

    /// <summary>
    /// Replaces the shared logger for all later exports; passing null clears it.
    /// </summary>
    public static void SetLogger(ILogger? exportLogger) => logger = exportLogger;

    /// <summary>The active document, converted.</summary>
    public static WarpRevitDocument GetWarpDocument() => GetWarpDocument(Context.ActiveDocument);

    /// <summary>
    /// Runs the 3D and 2D exports over the document's views and converts it with its linked models.
    /// </summary>
    public static WarpRevitDocument GetWarpDocument(Document doc)
    {
        // A new LegacyExporter is built on each call with the logger set last, and the same
        // document goes both to its constructor and to ConvertDocument.
        var legacyExporter = new LegacyExporter(doc, logger, null, null);
        return legacyExporter.ConvertDocument(doc);
    }

    /// <summary>
    /// The designer document stored in the model (on its data storage or project information), or
    /// null when the model carries none.
    /// </summary>
    public static WarpDesignerDocument? GetVisualDesignerDocument(Document? doc)
    {
        // A null document yields null without reading the model.
        if (doc is null) return null;
        // DataStorage elements are searched before the project information, which is appended
        // last, so a designer document on data storage wins over one on the project information.
        foreach (var holder in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).ToElements().Append(doc.ProjectInformation))
        {
            // A null holder, such as missing project information, is skipped.
            if (holder is null) continue;
            var designerDoc = ExtensibleStorage.RetrieveWarpDesignerDocument(holder);
            // The first holder that yields a document ends the search, and later holders are not
            // read.
            if (designerDoc is not null) return designerDoc;
        }
        return null;
    }

    /// <summary>
    /// A null id maps to -1, so a missing link, such as a category without a material, is stored as
    /// -1.
    /// </summary>
    public static long ConvertId(ElementId? id) => id?.Value ?? -1;

    public static ElementId NewElementId(long id) => new(id);

    /// <summary>
    /// A null point becomes a default WarpXYZ rather than null, so fields filled through this
    /// method are never null.
    /// </summary>
    public static WarpXYZ ConvertXYZ(XYZ? point) => point is null ? new WarpXYZ() : new WarpXYZ(point.X, point.Y, point.Z);

    /// <summary>
    /// Only red, green and blue are copied, and a null colour becomes a default WarpColor.
    /// </summary>
    public static WarpColor ConvertColor(Color? color) =>
        color is null ? new WarpColor() : new WarpColor { Red = color.Red, Green = color.Green, Blue = color.Blue };

    /// <summary>
    /// The determinant is copied along with the origin and basis; a negative determinant means the
    /// basis is mirrored.
    /// </summary>
    public static WarpTransform ConvertTransform(Transform transform) => new()
    {
        Origin = ConvertXYZ(transform.Origin),
        BasisX = ConvertXYZ(transform.BasisX),
        BasisY = ConvertXYZ(transform.BasisY),
        BasisZ = ConvertXYZ(transform.BasisZ),
        Determinant = transform.Determinant,
    };

    /// <summary>
    /// Computes the Euclidean distance: from (0,0,0) to (3,4,0) the differences are -3, -4 and 0,
    /// which gives sqrt(9+16) = 5.
    /// </summary>
    public static double DistanceTo(WarpXYZ a, WarpXYZ b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Lazily yields the first item for each key and drops later items with an equal key; for keys
    /// 1, 2, 1, 3 it returns the items at positions 0, 1 and 3.
    /// </summary>
    public static IEnumerable<T> DistinctBy<T, TKey>(IEnumerable<T> items, Func<T, TKey> key)
    {
        var seen = new HashSet<TKey>();
        foreach (var item in items)
            if (seen.Add(key(item)))
                yield return item;
    }

    /// <summary>
    /// Center and Right map directly, and Left or any other value falls back to LEFT.
    /// </summary>
    public static HorizontalTextAlignment ConvertHorizontalAlignment(HorizontalAlignmentStyle style) => style switch
    {
        HorizontalAlignmentStyle.Center => HorizontalTextAlignment.CENTER,
        HorizontalAlignmentStyle.Right => HorizontalTextAlignment.RIGHT,
        _ => HorizontalTextAlignment.LEFT,
    };

    /// <summary>
    /// Top and Middle map directly, and Bottom or any other value falls back to BOTTOM.
    /// </summary>
    public static VerticalTextAlignment ConvertVerticalAlignment(VerticalAlignmentStyle style) => style switch
    {
        VerticalAlignmentStyle.Top => VerticalTextAlignment.TOP,
        VerticalAlignmentStyle.Middle => VerticalTextAlignment.MIDDLE,
        _ => VerticalTextAlignment.BOTTOM,
    };

    public static WarpLevel ConvertLevel(Level level) => new() { RevitId = ConvertId(level.Id), Name = level.Name, Elevation = level.Elevation };

    /// <summary>
    /// A category without a material gets MaterialId -1 through ConvertId.
    /// </summary>
    public static WarpCategory ConvertCategory(Category category) => new()
    {
        RevitId = ConvertId(category.Id),
        Name = category.Name,
        MaterialId = ConvertId(category.Material?.Id),
    };

    public static WarpMaterial ConvertMaterial(Material material)
    {
        // A material the designer already wrote back keeps its stored values.
        var stored = ExtensibleStorage.RetrieveWarpMaterial(material);
        // The fields set below are always refreshed from the model, so only stored fields not
        // listed here survive from the designer's copy.
        var warpMaterial = stored ?? new WarpMaterial();
        warpMaterial.RevitId = ConvertId(material.Id);
        warpMaterial.Name = material.Name;
        warpMaterial.MaterialClass = material.MaterialClass;
        warpMaterial.Transparency = material.Transparency;
        warpMaterial.Smoothness = material.Smoothness;
        warpMaterial.Shininess = material.Shininess;
        return warpMaterial;
    }

    public static WarpSpatialElement ConvertSpatialElement(SpatialElement spatialElement)
    {
        // Passing null asks for the model bounding box rather than a view's; the result may be
        // null, which is checked below.
        var box = spatialElement.get_BoundingBox(null);
        // Spaces are typed SPACE, and every other spatial element, rooms included, is typed ROOM.
        var warpSpatialElement = new WarpSpatialElement
        {
            Id = ConvertId(spatialElement.Id),
            RevitLevelId = ConvertId(spatialElement.LevelId),
            Name = spatialElement.Name,
            Number = spatialElement.Number,
            Type = spatialElement is Autodesk.Revit.DB.Mechanical.Space ? WarpSpatialElementType.SPACE : WarpSpatialElementType.ROOM,
        };
        // Location is set only when the element has a point location; otherwise it keeps the
        // WarpSpatialElement default.
        if ((spatialElement.Location as LocationPoint)?.Point is { } point)
            warpSpatialElement.Location = ConvertXYZ(point);
        if (box is not null)
            warpSpatialElement.BoundingBox = new WarpBoundingBox { Min = ConvertXYZ(box.Min), Max = ConvertXYZ(box.Max), Transform = ConvertTransform(box.Transform) };
        return warpSpatialElement;
    }

    public static WarpRevitDocumentMetadata ConvertDocumentMetadata(Document doc, Transform? docTransform)
    {
        // Units follow the document's display unit system: METRIC gives METERS and any other
        // system gives FEET. Version is the bridge format's constant and is not read from the
        // document.
        return new WarpRevitDocumentMetadata
        {
            Title = doc.Title,
            PathName = doc.PathName,
            Version = WarpRevitDocumentMetadata.CurrentVersion,
            Units = doc.DisplayUnitSystem == DisplayUnit.METRIC ? WarpUnits.METERS : WarpUnits.FEET,
        };
    }

    public static WarpView ConvertView(Document doc, View view, List<WarpViewDependentElement> viewDependentElements)
    {
        // Elevation and Section views both map to ELEVATION, and unlisted view types become
        // UNDEFINED. The display style is matched to WarpDisplayStyle by name, ignoring case, and
        // a name with no match becomes UNDEFINED.
        var warpView = new WarpView
        {
            Id = ConvertId(view.Id),
            Name = view.Name,
            Scale = view.Scale,
            UpDirection = ConvertXYZ(view.UpDirection),
            RightDirection = ConvertXYZ(view.RightDirection),
            CameraDirection = ConvertXYZ(view.ViewDirection),
            CameraPosition = ConvertXYZ(view.Origin),
            CropBoxActive = view.CropBoxActive,
            ViewElements = viewDependentElements,
            ViewType = view.ViewType switch
            {
                ViewType.FloorPlan => WarpViewType.FLOORPLAN,
                ViewType.CeilingPlan => WarpViewType.CEILINGPLAN,
                ViewType.Elevation or ViewType.Section => WarpViewType.ELEVATION,
                ViewType.ThreeD => WarpViewType.THREE_D,
                _ => WarpViewType.UNDEFINED,
            },
            DisplayStyle = Enum.TryParse<WarpDisplayStyle>(view.DisplayStyle.ToString(), true, out var style) ? style : WarpDisplayStyle.UNDEFINED,
        };
        // The crop box is copied whenever the view has one, whether or not cropping is active;
        // CropBoxActive carries that flag.
        if (view.CropBox is { } crop)
            warpView.CropBox = new WarpBoundingBox { Min = ConvertXYZ(crop.Min), Max = ConvertXYZ(crop.Max), Transform = ConvertTransform(crop.Transform) };
        // Only 3D views carry perspective and section box data. The section box is read even when
        // it is inactive, and SectionBoxActive tells the reader whether it applies.
        if (view is View3D view3D)
        {
            warpView.IsPerspective = view3D.IsPerspective;
            warpView.SectionBoxActive = view3D.IsSectionBoxActive;
            var box = view3D.GetSectionBox();
            warpView.SectionBox = new WarpBoundingBox { Min = ConvertXYZ(box.Min), Max = ConvertXYZ(box.Max), Transform = ConvertTransform(box.Transform) };
        }
        // Hidden categories are found by asking the view about each category in the document's
        // settings, and they are stored as ids.
        warpView.HiddenCategoryIds = doc.Settings.Categories.Where(c => view.GetCategoryHidden(c.Id)).Select(c => ConvertId(c.Id)).ToList();
        // A collector scoped to the view yields the elements shown in it; element types are
        // excluded, so only instances are listed.
        warpView.VisibleElementIds = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElementIds().Select(ConvertId).ToList();
        return warpView;
    }

    /// <summary>An element with its geometry; null options take the element's own geometry.</summary>
    public static WarpElement ConvertElement(Element element, Options? options) =>
        ConvertElement(element, element.get_Geometry(options ?? new Options()));

    public static WarpElement ConvertElement(Element element, GeometryElement? geometryElement)
    {
        var warpElement = new WarpElement
        {
            Id = ConvertId(element.Id),
            Name = element.Name,
            RevitLevelId = ConvertId(element.LevelId),
            CategoryId = ConvertId(element.Category?.Id),
        };
        // Family instances also record their host, level, room, mirroring and point location,
        // along with a WarpInstance for their symbol under the instance's total transform.
        if (element is FamilyInstance familyInstance)
        {
            warpElement.HostId = ConvertId(familyInstance.Host);
            warpElement.FamilyInstanceProperty = new WarpFamilyInstanceProperty
            {
                HostId = ConvertId(familyInstance.Host),
                LevelId = ConvertId(familyInstance.LevelId),
                RoomId = ConvertId(familyInstance.Room?.Id),
                IsMirrored = familyInstance.Mirrored,
                LocationPoint = (familyInstance.Location as LocationPoint)?.Point is { } p ? ConvertXYZ(p) : null,
            };
            if (familyInstance.Symbol is not null)
                warpElement.Geometries.Instances.Add(new WarpInstance { SymbolId = ConvertId(familyInstance.Symbol.Id), Transform = ConvertTransform(familyInstance.GetTotalTransform()) });
        }
        // Null geometry adds nothing beyond what the family-instance branch already added.
        if (geometryElement is not null)
            AddGeometry(warpElement.Geometries, geometryElement);
        return warpElement;
    }

    private static void AddGeometry(WarpGeometries geometries, GeometryElement geometryElement)
    {
        foreach (var geometryObject in geometryElement)
        {
            // Each object goes to the list for its kind: solids with at least one face, meshes,
            // geometry instances and curves. Any other kind matches no case and is skipped.
            switch (geometryObject)
            {
                case Solid solid when solid.FaceList.Count > 0:
                    var warpSolid = new WarpSolid();
                    // Faces for which ResolveFace returns null are left out, but the solid is
                    // still added even if none remain.
                    foreach (var face in solid.FaceList)
                        if (ResolveFace(face, false) is { } warpFace) warpSolid.Faces.Add(warpFace);
                    geometries.Solids.Add(warpSolid);
                    break;
                case Mesh mesh:
                    geometries.Meshes.Add(ConvertMesh(mesh));
                    break;
                case GeometryInstance instance:
                    // Only the symbol id and transform of a nested instance are stored; its own
                    // geometry is not walked here.
                    geometries.Instances.Add(new WarpInstance { SymbolId = ConvertId(instance.Symbol?.Id), Transform = ConvertTransform(instance.Transform) });
                    break;
                case Curve curve:
                    geometries.Curves.Add(ResolveCurve(curve));
                    break;
            }
        }
    }

    private static WarpMesh ConvertMesh(Mesh mesh)
    {
        var warpMesh = new WarpMesh { RevitMaterialId = ConvertId(mesh.MaterialElementId) };
        // Vertices keep their order, so the indices stored for each triangle below point into this
        // list.
        warpMesh.Vertices.AddRange(mesh.Vertices.Select(ConvertXYZ));
        for (int i = 0; i < mesh.NumTriangles; i++)
        {
            var triangle = mesh.get_Triangle(i);
            // Each triangle stores exactly three indices, cast to uint, in the order the mesh
            // gives them.
            warpMesh.Triangles.Add(new WarpTriangle { Indices = new List<uint> { (uint)triangle.get_Index(0), (uint)triangle.get_Index(1), (uint)triangle.get_Index(2) } });
        }
        return warpMesh;
    }

    /// <summary>A face as a planar face with its edge loops and triangles; null when it has neither.</summary>
    public static IWarpFace? ResolveFace(Face face, bool viewDependent)
    {
        // The face is triangulated before the emptiness check, because no edge loops together with
        // no triangles means there is nothing to export.
        var mesh = face.Triangulate();
        if (face.EdgeLoops.Size == 0 && mesh.NumTriangles == 0) return null;
        var planarFace = new WarpPlanarFace
        {
            IsTwoSided = face.IsTwoSided,
            RevitMaterialId = ConvertId(face.MaterialElementId),
            Area = face.Area,
            Normal = ConvertXYZ(face.Normal),
            Mesh = mesh.NumTriangles > 0 ? ConvertMesh(mesh) : null,
        };
        // Each edge loop becomes a list of curves, and each edge is converted through
        // ResolveCurve.
        foreach (EdgeArray loop in face.EdgeLoops)
            planarFace.Loops.Add(new WarpEdgeLoop { Curves = loop.Select(edge => ResolveCurve(edge.AsCurve())).ToList() });
        return planarFace;
    }

    public static IWarpCurve ResolveCurve(Curve curve)
    {
        // Lines and unbound curves become a two-point WarpLine that carries IsBound, and bound
        // curves of any other kind are tessellated.
        if (curve is Line || !curve.IsBound)
            return new WarpLine { StartPoint = ConvertXYZ(curve.GetEndPoint(0)), EndPoint = ConvertXYZ(curve.GetEndPoint(1)), IsBound = curve.IsBound };
        var points = curve.Tessellate().Select(ConvertXYZ).ToList();
        // The tessellated points become a polyline whose ends are its first and last points.
        return new WarpPolyLine { StartPoint = points.First(), EndPoint = points.Last(), IsBound = true, Points = points };
    }

    public static IWarpCurve ResolvePolyline(PolyLine polyline, LineProperties? properties)
    {
        // An empty coordinate list leaves both ends as default points, and null properties leave
        // LineProperty null.
        var points = polyline.GetCoordinates().Select(ConvertXYZ).ToList();
        return new WarpPolyLine
        {
            StartPoint = points.FirstOrDefault() ?? new WarpXYZ(),
            EndPoint = points.LastOrDefault() ?? new WarpXYZ(),
            IsBound = true,
            Points = points,
            LineProperty = properties is null ? null : new WarpLineProperty
            {
                Color = ConvertColor(properties.Color),
                LineWidth = properties.LineWidth,
                Transparency = properties.Transparency,
                PatternId = ConvertId(properties.PatternId),
            },
        };
    }

    /// <summary>Asset properties that carry a value the designer reads: no nested assets or references.</summary>
    public static bool GetPropertyAllowed(AssetProperty property) =>
        property is not null && property.Type is not (AssetPropertyType.Asset or AssetPropertyType.Reference or AssetPropertyType.Properties or AssetPropertyType.Unknown);

    public static WarpParameterData ConvertAssetProperty(AssetProperty property)
    {
        var data = new WarpParameterData { Name = property.Name };
        // Only the first case that matches the property's type sets a value, so a property of any
        // other type returns with just its name. Enums are stored as integers and distances in
        // their own wrapper.
        switch (property)
        {
            case AssetPropertyString s: data.StringValue = s.Value; break;
            case AssetPropertyBoolean b: data.BooleanValue = b.Value; break;
            case AssetPropertyInteger i: data.IntegerValue = i.Value; break;
            case AssetPropertyEnum e: data.IntegerValue = e.Value; break;
            case AssetPropertyFloat f: data.SingleValue = f.Value; break;
            case AssetPropertyDistance d: data.DistantValue = new WarpDistantParameter { Value = d.Value }; break;
            case AssetPropertyDouble d: data.DoubleValue = d.Value; break;
            case AssetPropertyDoubleArray3d v: data.XYZValue = ConvertXYZ(v.GetValueAsXYZ()); break;
            case AssetPropertyDoubleArray4d c: data.ColorValue = ConvertColor(c.GetValueAsColor()); break;
        }
        return data;
    }

    /// <summary>
    /// The designer's luminaires placed in the model: each family instance that carries a stored
    /// luminaire instance, with the definitions of their symbols.
    /// </summary>
    public static void GetVisualLuminaires(Document doc, Options? options, WarpRevitDocument warpDocument, WarpDesignerDocument designerDoc)
    {
        // Only fixtures that carry a stored luminaire instance are taken here; the rest are
        // handled by GetRevitLuminaires.
        foreach (var instance in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingFixtures).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            var luminaireInstance = ExtensibleStorage.RetrieveWarpLuminaireInstance(instance);
            if (luminaireInstance is null) continue;
            // The id and transform are overwritten from the model, so the export gives the
            // fixture's current placement rather than the stored one.
            luminaireInstance.ID = ConvertId(instance.Id);
            luminaireInstance.Transform = ConvertTransform(instance.GetTotalTransform());
            warpDocument.LuminaireInstances.Add(luminaireInstance);

            // A symbol's definition is added once: when a definition with the symbol's id is
            // already listed, it is not added again, so ten fixtures of one symbol give one
            // definition.
            if (instance.Symbol is null || warpDocument.LuminaireDefinitions.Any(d => d.ID == ConvertId(instance.Symbol.Id))) continue;
            if (ExtensibleStorage.RetrieveWarpLuminaireSymbol(instance.Symbol) is { } stored)
            {
                stored.Item1.ID = ConvertId(instance.Symbol.Id);
                warpDocument.LuminaireDefinitions.Add(stored.Item1);
                // The stored pair holds the definition and its photometry list, and both are added
                // only when the symbol carries stored data.
                warpDocument.PhotometryDefinitions.AddRange(stored.Item2);
            }
        }
    }

    /// <summary>
    /// The model's own lighting fixtures (those not made by Visual): an instance per placement,
    /// keyed to a definition per family symbol.
    /// </summary>
    public static void GetRevitLuminaires(WarpRevitDocument warpDocument, Document doc, Options? options, Dictionary<long, HashSet<Transform>> symbolLuminaireTransforms)
    {
        foreach (var instance in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingFixtures).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            // Fixtures with stored Visual data are skipped, because GetVisualLuminaires handles
            // them.
            if (instance.Symbol is null || ExtensibleStorage.RetrieveWarpLuminaireInstance(instance) is not null) continue;
            var symbolId = ConvertId(instance.Symbol.Id);
            // A definition already listed for this symbol, including one added by
            // GetVisualLuminaires, is reused; otherwise one is made and added, so each symbol gets
            // one definition.
            var definition = warpDocument.LuminaireDefinitions.FirstOrDefault(d => d.ID == symbolId);
            if (definition is null)
            {
                // A new definition gets a fresh Guid each time one is made, and every instance
                // below points to it by both id and Guid.
                definition = new WarpLuminaireDefinition
                {
                    ID = symbolId,
                    Guid = Guid.NewGuid(),
                    Label = instance.Symbol.Name,
                    Description = instance.Symbol.FamilyName,
                    HostType = "Revit",
                };
                warpDocument.LuminaireDefinitions.Add(definition);
            }
            warpDocument.LuminaireInstances.Add(new WarpLuminaireInstance
            {
                ID = ConvertId(instance.Id),
                LuminaireDefinitionID = symbolId,
                LuminaireDefinitionGuid = definition.Guid,
                Transform = ConvertTransform(instance.GetTotalTransform()),
            });
        }
    }

    /// <summary>Gives each luminaire definition without a label the next free letter label (A, B, ...).</summary>
    public static void GetLuminairesLabel(WarpRevitDocument warpDocument)
    {
        // Labels already in use are collected first so that generated labels never repeat them;
        // with existing labels A and C, two unlabelled definitions get B and D.
        var used = warpDocument.LuminaireDefinitions.Select(d => d.Label).Where(l => !string.IsNullOrEmpty(l)).ToHashSet();
        int next = 0;
        foreach (var definition in warpDocument.LuminaireDefinitions.Where(d => string.IsNullOrEmpty(d.Label)))
        {
            string label;
            // next keeps counting across all definitions, so each try moves on to the following
            // label.
            do label = LabelFor(next++); while (used.Contains(label));
            definition.Label = label;
            used.Add(label);
        }
    }

    /// <summary>
    /// Bijective base-26 lettering: 0 gives A, 25 gives Z, 26 gives LabelFor(0) + A = AA, 27 gives
    /// AB, and 52 gives LabelFor(1) + A = BA.
    /// </summary>
    private static string LabelFor(int index) => index < 26 ? ((char)('A' + index)).ToString() : LabelFor(index / 26 - 1) + (char)('A' + index % 26);
}
