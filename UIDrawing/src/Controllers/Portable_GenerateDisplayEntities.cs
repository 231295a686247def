/*
 * Turns a list of drawing entities into display entities and sorts them into four target spaces:
 * main model, working model, auxiliary model and screen. The factory picks a converter by the
 * entity's runtime type, walking up base classes when there is no exact match and caching the
 * answer. Block and product inserts go through dedicated converters, with an optional bounding-box
 * outline. Each run holds a lock, builds a brightness mapper from the visible render meshes, and
 * pre-prepares block references before converting large inputs in parallel. The shared conversion
 * context carries settings, styles and caches, and its Dispatch delegate lets converters send
 * nested entities back through the same routing.
 */
using Display.AttributeSystem;
using LineStyle = Display.AttributeSystem.LineStyle;
using Display.Entities;
using Display.Math;
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Project;
using System.Collections.Concurrent;

namespace UIDrawing.Controllers
{
    /// <summary>
    /// Converts a workplane into a grid quad spanning its corners.
    /// </summary>
    internal sealed class WorkplaneConverter : IDisplayEntityConverter
    {
        /// <summary>
        /// This type is the key under which the factory's converter map registers this converter,
        /// so workplane entities are routed here.
        /// </summary>
        public Type EntityType => typeof(Workplane);

        public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
        {
            var workplane = (Workplane)entity;
            var corners = workplane.GetCorners();
            var vertexData = new VertexData(Converters.XYZToDisplay(corners));
            // Normals are left empty, and indices 0 to 3 take the first four corner positions in
            // the order GetCorners returns them as the quad.
            vertexData.Add_Normals([]);
            vertexData.Add_Indices([0, 1, 2, 3]);
            // Both colours share the same RGB values, and the second one carries an alpha of 25
            // out of 255.
            var gridAttribute = new GridAt(Converters.ColorToDisplay(System.Drawing.Color.FromArgb(14, 142, 207)), Converters.ColorToDisplay(System.Drawing.Color.FromArgb(25, 14, 142, 207)), false, 0);
            var gridQuad = new GridQuad(id, Converters.XYZToDisplay(workplane.Location), vertexData, gridAttribute);
            return [gridQuad];
        }
    }

    /// <summary>
    /// Converts drawing entities into display entities ready for the display engine.
    /// </summary>
    internal class DisplayEntityFactory
    {
        private readonly IDisplayIdMap idMap;
        private readonly IDisplayIdMap previewMap;
        private readonly IProgress<ProgressData>? progress;
        private readonly DisplayConversionContext _context;

        private static readonly BlockInsertConverter _blockInsertConverter = new();
        private static readonly ProductInsertConverter _productInsertConverter = new();

        /// <summary>
        /// ToDictionary throws if two converters report the same EntityType, so every registered
        /// converter needs a distinct key or type initialization fails. The block and product
        /// insert instances are kept in fields because ToDisplayEntity calls them directly.
        /// </summary>
        private static readonly Dictionary<Type, IDisplayEntityConverter> _converterMap = new IDisplayEntityConverter[]
        {
            new ArrangementConverter(),
            _productInsertConverter,
            _blockInsertConverter,
            new BlockDefinitionConverter(),
            new CalcGridConverter(),
            new CalcPathConverter(),
            new MeshConverter(),
            new PolygonConverter(),
            new Polyline3Converter(),
            new PointConverter(),
            new RegionConverter(),
            new RevitPolyline3Converter(),
            new ScreenSpaceLineConverter(),
            new WorkplaneConverter(),
            new ArcConverter(),
            new ArrowConverter(),
            new RevitTextConverter(),
            new ScreenAlignedTextConverter(),
            new WitnessLineConverter(),
            new RenderMeshConverter(),
        }.ToDictionary(c => c.EntityType);

        /// <summary>
        /// Converter lookups cached by concrete type, seeded with the registered converters.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, IDisplayEntityConverter> _converterCache =
            new(_converterMap);

        /// <summary>
        /// An exact type is answered from the seeded cache. Otherwise the first registered base
        /// class wins, so a subclass of a registered type reuses its ancestor's converter. A null
        /// result is cached too, so unregistered types are not walked again. Interfaces are not
        /// searched.
        /// </summary>
        private static IDisplayEntityConverter? LookupConverter(Type type) =>
            _converterCache.GetOrAdd(type, t =>
            {
                for (Type? current = t.BaseType; current != null; current = current.BaseType)
                    if (_converterMap.TryGetValue(current, out var converter))
                        return converter;
                return null;
            });

        /// <summary>
        /// This is true only while GenerateDisplayEntities runs, and the finally block resets it
        /// even when a conversion throws.
        /// </summary>
        internal bool isGenerating { get; private set; } = false;

        /// <summary>
        /// Serializes concurrent calls to GenerateDisplayEntities.
        /// </summary>
        private readonly object _generationLock = new();

        public DisplayEntityFactory(
            IDisplayIdMap idMap,
            IDisplayIdMap previewMap,
            DisplaySettings settings,
            IProgress<ProgressData>? progress = null)
        {
            this.idMap = idMap;
            this.previewMap = previewMap;
            this.progress = progress;

            // Dispatch routes nested entities through ToDisplayEntity, so they get the same insert
            // handling and converter lookup as top-level ones.
            _context = new DisplayConversionContext(settings, idMap,
                CreatePolygonEdgeStyle(settings),
                CreateRegionEdgeStyle(settings))
            {
                Dispatch = (id, ent, zIndex) => ToDisplayEntity(id, ent, zIndex)
            };
        }

        /// <summary>
        /// Invisible entities, and entities that are not BaseDrawingEntity, produce no output and
        /// take no id. Preview runs draw ids from previewMap instead of idMap.
        /// </summary>
        internal DisplayEntityResult GenerateDisplayEntities(IList<IDrawingEntity> entities, bool isPreview = false)
        {
            lock (_generationLock)
            {
                try
                {
                    isGenerating = true;

                    // These dictionaries are keyed by the display id that the id map returns, and
                    // each value holds every display entity produced for one drawing entity.
                    var mainModelSpace = new ConcurrentDictionary<uint, List<Display.Entities.Entity>>();
                    var workingModelSpace = new ConcurrentDictionary<uint, List<Display.Entities.Entity>>();
                    var auxModelSpace = new ConcurrentDictionary<uint, List<Display.Entities.Entity>>();
                    var screenSpace = new ConcurrentDictionary<uint, List<Display.Entities.Entity>>();

                    // Only the polygon edge style is rebuilt on each run, so edge colour changes
                    // take effect here. The region edge style keeps the value it was built with in
                    // the constructor.
                    _context.PolygonEdgeStyle = CreatePolygonEdgeStyle(_context.DisplaySettings);

                    // Progress is reported only when a sink was supplied and there are more than
                    // 5000 entities.
                    bool reportProgress = progress != null && entities.Count > 5000;

                    // ── Bartelson brightness mapping ───────────────────────────────
                    // Build from all visible RenderMesh entities before iterating.
                    // The mapper is stored on the context so each RenderMeshConverter can apply it per face.
                    var renderMeshes = new List<RenderMesh>();
                    foreach (var ent in entities)
                        if (ent is RenderMesh rm && rm.IsVisible)
                            renderMeshes.Add(rm);
                    if (renderMeshes.Count > 0)
                    {
                        // When there is no visible render mesh, the context keeps whatever mapper
                        // an earlier run stored.
                        var mapper = new BartelsonBrightness(renderMeshes.ToArray());
                        // The mapper gets the inverse of the configured gamma when it is positive.
                        if (_context.DisplaySettings.RenderGamma > 0)
                            mapper.RenderGamma = 1f / _context.DisplaySettings.RenderGamma;
                        _context.BrightnessMapper = mapper;
                    }

                    // The parallel path starts at 50000 entities. It first prepares block and web
                    // references on this thread, so they are in the context before any converter
                    // runs concurrently. The sequential path skips this pre-pass.
                    bool useParallel = entities.Count >= 50000;
                    if (useParallel)
                    {
                        foreach (var ent in entities)
                        {
                            if (ent is not BaseDrawingEntity baseEnt || !baseEnt.IsVisible) continue;
                            if (ent is BlockInsert blockInsert && blockInsert.BlockDefinition != null)
                            {
                                BlockConversionHelpers.PrepareBlockReference(blockInsert, _context);
                                if (ent is ProductInsert pi)
                                    BlockConversionHelpers.PrepareWebReference(pi, _context);
                            }
                            else if (ent is Arrangement arr)
                            {
                                // Each block or product insert found inside an arrangement is
                                // prepared individually.
                                foreach (var instance in arr.GetInstances())
                                {
                                    if (instance is BlockInsert bi2) BlockConversionHelpers.PrepareBlockReference(bi2, _context);
                                    if (instance is ProductInsert pi2) BlockConversionHelpers.PrepareWebReference(pi2, _context);
                                }
                            }
                        }
                    }

                    int progressCount = 0;
                    int total = entities.Count;
                    object progressLock = new();

                    Action<IDrawingEntity> convertEntity = ent =>
                    {
                        if (ent is not BaseDrawingEntity baseEnt || !baseEnt.IsVisible) return;
                        // The drawing entity's id goes into the chosen map, and the uint it
                        // returns keys both the output dictionaries and the display entities.
                        uint entityId = isPreview ? previewMap.Add(ent.Id) : idMap.Add(ent.Id);
                        List<Display.Entities.Entity> displayEnts = ToDisplayEntity(entityId, ent, zIndex: 0);

                        // If the id is already in the target dictionary, TryAdd keeps the existing
                        // list and drops this one.
                        switch (GetModelSpace(ent))
                        {
                            case ModelSpaceKind.Working: workingModelSpace.TryAdd(entityId, displayEnts); break;
                            case ModelSpaceKind.Aux: auxModelSpace.TryAdd(entityId, displayEnts); break;
                            case ModelSpaceKind.Screen: screenSpace.TryAdd(entityId, displayEnts); break;
                            default: mainModelSpace.TryAdd(entityId, displayEnts); break;
                        }

                        if (reportProgress)
                        {
                            int c;
                            // The counter is locked because Parallel.ForEach may run this closure
                            // on several threads. For example, with 60000 entities the 2500th
                            // completion reports (int)(2500 / 60000 * 100) = 4 percent.
                            lock (progressLock) { c = ++progressCount; }
                            if (c % 2500 == 0)
                            {
                                int pct = (int)((double)c / total * 100);
                                progress?.Report(new ProgressData($"Preparing display... {pct}%", pct));
                            }
                        }
                    };

                    if (useParallel)
                        Parallel.ForEach(entities, convertEntity);
                    else
                        foreach (var ent in entities)
                            convertEntity(ent);

                    // A final 100 percent report with an empty message follows the last
                    // conversion.
                    if (reportProgress)
                        progress?.Report(new ProgressData("", 100));

                    // ConcurrentDictionary is consistent once all TryAdd calls are complete
                    // (Parallel.ForEach blocks until done).
                    return new DisplayEntityResult(
                        mainModelSpace.ToDictionary(),
                        workingModelSpace.ToDictionary(),
                        auxModelSpace.ToDictionary(),
                        screenSpace.ToDictionary());
                }
                finally
                {
                    isGenerating = false;
                }
            }
        }

        private enum ModelSpaceKind { Main, Working, Aux, Screen }

        /// <summary>
        /// The UI flag is checked first, so a Mesh flagged as a UI entity goes to Screen, not Main.
        /// The building flag comes next. Types not listed here, such as arcs or polylines, default
        /// to Working.
        /// </summary>
        private static ModelSpaceKind GetModelSpace(IDrawingEntity ent)
        {
            if (ent is IUIDrawingEntity { IsUIDrawingEntity: true }) return ModelSpaceKind.Screen;
            if (ent is IBuildingDrawingEntity { IsBuildingDrawingEntity: true }) return ModelSpaceKind.Main;
            return ent switch
            {
                Mesh => ModelSpaceKind.Main,
                Region => ModelSpaceKind.Main,
                RenderMesh => ModelSpaceKind.Main,
                RevitPolyline3 => ModelSpaceKind.Aux,
                RevitText => ModelSpaceKind.Aux,
                _ => ModelSpaceKind.Working,
            };
        }

        /// <summary>
        /// A product insert produces the block insert output and then the product insert output, in
        /// that order. Any bounding-box outline reuses the same id.
        /// </summary>
        private List<Display.Entities.Entity> ToDisplayEntity(uint id, IDrawingEntity ent, int zIndex = 0)
        {
            if (ent is ProductInsert productInsert)
            {
                var result = new List<Display.Entities.Entity>();
                result.AddRange(_blockInsertConverter.Convert(id, productInsert, _context, zIndex));
                result.AddRange(_productInsertConverter.Convert(id, productInsert, _context, zIndex));
                if (_context.DisplaySettings.BoundingBoxes)
                    result.Add(MakeBoundingBoxLine(id, ent));
                return result;
            }

            if (ent is BlockInsert blockInsert)
            {
                var result = new List<Display.Entities.Entity>();
                result.AddRange(_blockInsertConverter.Convert(id, blockInsert, _context, zIndex));
                if (_context.DisplaySettings.BoundingBoxes)
                    result.Add(MakeBoundingBoxLine(id, ent));
                return result;
            }

            // An entity with no registered converter, on its own type or any base class, yields an
            // empty list.
            var converter = LookupConverter(ent.GetType());
            return converter?.Convert(id, ent, _context, zIndex) ?? new List<Display.Entities.Entity>();
        }

        /// <summary>
        /// The outline is a red dashed polyline along the entity's bounding-box boundary.
        /// </summary>
        private static Display.Entities.Entity MakeBoundingBoxLine(uint id, IDrawingEntity ent)
        {
            var attr = new WireAt(Converters.ColorToDisplay(System.Drawing.Color.Red), LineStyle.Dash, 1.0);
            return new PolyLine(id, Converters.XYZToDisplay(ent.BoundingBox().GetBoxBoundaryLine().ToArray()), attr);
        }

        /// <summary>
        /// The cached block definition with this Guid is removed, and an unknown Guid is ignored.
        /// </summary>
        public void RemoveBlockDef(Guid id) => _context.BlockDefLookup.TryRemove(id, out _);

        /// <summary>
        /// Only the face attribute and block definition caches are cleared. The id maps and any
        /// stored brightness mapper stay as they are.
        /// </summary>
        internal void Reset()
        {
            _context.FaceAts.Clear();
            _context.BlockDefLookup.Clear();
        }

        /// <summary>
        /// Edge colour channels are truncated to int and given alpha 50, giving a solid width-1
        /// wire with a last argument of 0.
        /// </summary>
        private static WireAt CreatePolygonEdgeStyle(DisplaySettings settings)
        {
            var rendercolor = settings.EdgeColor;
            return new WireAt(new ColorRGBA((int)rendercolor[0], (int)rendercolor[1], (int)rendercolor[2], 50), LineStyle.Solid, 1.0, 0);
        }

        /// <summary>
        /// The region colour keeps the default alpha of ColorRGBA and uses a dashed style with a
        /// last argument of 1.
        /// </summary>
        private static WireAt CreateRegionEdgeStyle(DisplaySettings settings)
        {
            var rendercolor = settings.RegionColor;
            return new WireAt(new ColorRGBA((int)rendercolor[0], (int)rendercolor[1], (int)rendercolor[2]), LineStyle.Dash, 1.0, 1);
        }
    }

    /// <summary>Result record from GenerateDisplayEntities.</summary>
    internal record DisplayEntityResult(
        Dictionary<uint, List<Display.Entities.Entity>> MainModel,
        Dictionary<uint, List<Display.Entities.Entity>> WorkingModel,
        Dictionary<uint, List<Display.Entities.Entity>> AuxModel,
        Dictionary<uint, List<Display.Entities.Entity>> Screen)
    {
    }
}
