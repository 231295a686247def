using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.Arrangement.Strategies;
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Project;

namespace DomainData.Arrangement
{
    public class Arrangement : BaseDrawingEntity
    {
        // Serializable settings with which we have generated the instances.
        //
        public Settings Settings { get; set; } = new Settings();

        // Which strategy to use to generate the layout of this arrangement.
        //
         /// <summary>
         /// Factory function to create arrangement strategies. Configured by the host environment.
         /// </summary>
         public static Func<string, IArrangementStrategy> StrategyFactory { get; set; }

         private IArrangementStrategy ArrangementStrategy;

         /// <summary>
         /// The type name (or class name for local strategies) of the arrangement strategy.
         /// Set when a strategy is created; gettable after loading from storage.
         /// </summary>
         public string StrategyTypeName
         {
             // The getter returns the runtime class name, or an empty string when no strategy is
             // set.
             get => ArrangementStrategy?.GetType().Name ?? string.Empty;
             set
             {
                 // Empty names, a missing factory or an unknown name leave the current strategy
                 // unchanged.
                 if (!string.IsNullOrEmpty(value) && StrategyFactory != null)
                 {
                     var strategy = StrategyFactory(value);
                     if (strategy != null)
                         ArrangementStrategy = strategy;
                 }
             }
         }

        // If the Settings reference a room, then we need
        // to compute the perimeter.
        //
        public XYZ[] Perimeter { get; set; } = Array.Empty<XYZ>();

        // The Source is the base drawing entity to be copied at instance
        // locations.
        //
        public BaseDrawingEntity Source { get; set; } = null;

        /// <summary>
        /// Empty when no strategy is set.
        /// </summary>
        public string LayoutName => ArrangementStrategy?.Name ?? string.Empty;

        // Warning displayed if layout correction is recommended.
        //
        public string LayoutWarnings { get; set; }

        // The instances to be copied at the Source.
        //
        readonly List<BaseDrawingEntity> _instances = new List<BaseDrawingEntity>();

        // Construct an empty arrangement.
        //
        internal Arrangement() : base(Guid.Empty)
        {
            ArrangementStrategy = null;
        }

        // Construct an empty arrangement based on the specified strategy.
        //
        public Arrangement(IArrangementStrategy strategy, Guid drawingID) : base(drawingID)
        {
            ArrangementStrategy = strategy;
        }

        // Count the instances.
        //
        public int Quantity()
        {
            return _instances.Count;
        }

        
        #region Generation

        public bool Generate(IProjectData data = null, Region region = null, BoundingBox viewBounds = null, RoomReflectanceInferrer inferrer = null)
        {
            return Generate(GetHydratedSettings(data, region, viewBounds, inferrer));
        }

        public bool Generate(BaseProductDefinition luminaire, Region region = null, BoundingBox viewBounds = null, List<ArrangementInstance> existingInstances = null, RoomReflectanceInferrer inferrer = null)
        {
            return Generate(GetHydratedSettings(luminaire, region, viewBounds, existingInstances, inferrer));
        }

        public bool Generate(HydratedSettings filledSettings)
        {
            if (Source == null || ArrangementStrategy == null || filledSettings == null) return false;

            // The instance list is cleared first, so a false return from this point leaves the
            // arrangement with no instances.
            _instances.Clear();


            // GetOrientation also writes the Settings angles onto the Source insert as a side
            // effect.
            var instanceArray = ArrangementStrategy.GetInstances(filledSettings, GetBounds(), GetOrientation());

            LayoutWarnings = ArrangementStrategy.Warning;

            // Check only for non-local (lordeto) strategies. Local strategy re-calculates instances on every call, so the comparison would always fail. 
            if (ArrangementStrategy is not FallbackStrategy && filledSettings.ExistingInstances.Count > 0)
            {
                if (!InstancesMatch(instanceArray, filledSettings.ExistingInstances, out var mismatchReason))
                {
                    // The previous type name must be read before SetStrategy replaces the
                    // strategy, because it comes from the current strategy's runtime type. It is
                    // kept in Settings so later generations can re-check against it.
                    Settings.PreviousStrategyType = ArrangementStrategy.GetType().Name;
                    SetStrategy(new FallbackStrategy());
                    // Regenerate so the returned instances come from the fallback, not from the
                    // rejected strategy.
                    instanceArray = ArrangementStrategy.GetInstances(filledSettings, GetBounds(), GetOrientation());
                    LayoutWarnings = mismatchReason;
                }
            }
            else if (ArrangementStrategy is FallbackStrategy && !string.IsNullOrEmpty(Settings.PreviousStrategyType))
            {
                // While on the fallback, the previous strategy is rebuilt only to refresh the
                // warning. The fallback stays active whether or not the layouts now match.
                var lordetoStrategy = CreateStrategyFromTypeName(Settings.PreviousStrategyType);
                if (lordetoStrategy != null)
                {
                    var lordetoInstances = lordetoStrategy.GetInstances(filledSettings, GetBounds(), GetOrientation());
                    if (!InstancesMatch(lordetoInstances, filledSettings.ExistingInstances, out var lordetoMismatch))
                    {
                        LayoutWarnings = lordetoMismatch;
                    }
                }
            }

            // To adapt luminaire arrangement to room boundary, filter luminaire based on boundary region
            //
            if (filledSettings.Luminaire != null)
            {
                var insert = Source as ProductInsert;

                if (insert != null)
                {
                    insert.ProductDefinitionId = filledSettings.Luminaire.Id;
                    insert.Orientation = Settings.Orientation ?? 0;
                    insert.ShowTag = Settings.ShowProductTags ?? false;
                    insert.Tag = filledSettings.Luminaire.Label;
                    insert.TagOffset = GetLumLabelOffset(filledSettings.Luminaire.Symbol);
                    insert.LevelGuid = Settings.LevelId ?? Guid.Empty;
                    insert.ShowPhotometricWeb = Settings.ShowWebs ?? false;
                    insert.PhotometricWeb = filledSettings.Luminaire.PhotometricWeb;

                    // Room filtering is skipped for the fallback so its instances are kept as
                    // given.
                    if (filledSettings.Room != null && insert.BlockDefinition != null &&
                        ArrangementStrategy is not FallbackStrategy)
                    {
                        var symbolBounds = insert.BlockDefinition.BoundingBox();

                        instanceArray = instanceArray
                            .Where(x => Settings.IsLumInsideRegion(filledSettings.Room, x.Location, symbolBounds, Settings.Orientation ?? 0))
                            .ToArray();
                    }
                }
            }

            //Set perimeter
            BoundingBox checkBounds;
            if (filledSettings.Room != null)
            {
                SetPerimeter(filledSettings.Room);
                checkBounds = filledSettings.Room.BoundingBox();
            }
            else
            {
                SetPerimeter();
                checkBounds = filledSettings.Bounds;
            }

            if (Source == null) return false;

            foreach (var instance in instanceArray)
            {
                // Instances outside checkBounds are dropped, except when there are no bounds or
                // the fallback strategy is active.
                if (checkBounds == null || checkBounds.IsPointInside(instance.Location) || ArrangementStrategy is FallbackStrategy)
                {
                    // Each placement gets its own duplicate of Source, so later edits to one
                    // instance never touch another.
                    var copy = Source.Duplicate();
                    var pInsert = copy as ProductInsert;
                    if (pInsert != null)
                    {
                        pInsert.Move(instance.Location);
                        pInsert.Orientation = instance.Orientation;
                        pInsert.Tilt = instance.Tilt;
                        pInsert.Roll = instance.Roll;
                        // Ensure product type and definition match the re-created instance (Lordeto case)
                        if (!Equals(instance.ProductDefinitionId, Guid.Empty) && instance.ProductDefinitionId != pInsert.ProductDefinitionId)
                        {
                            pInsert.ProductDefinitionId = instance.ProductDefinitionId;
                            if (instance.BlockDefinition != null)
                                pInsert.BlockDefinition = instance.BlockDefinition;
                            if (instance.PhotometricWeb != null)
                                pInsert.PhotometricWeb = instance.PhotometricWeb;
                            if (instance.Tag != null)
                                pInsert.Tag = instance.Tag;
                        }
                        _instances.Add(pInsert);
                    }
                    else
                    {
                        var bInsert = copy as BaseDrawingEntity;
                        if (bInsert != null)
                        {
                            bInsert.Move(instance.Location);
                            _instances.Add(bInsert);
                        }
                    }

                }
            }


            // Returns false when every generated position was filtered out.
            if (_instances.Count == 0) return false;
            return true;
        }

        // Returns true if the existing instances match the newly generated ones within
        // the given tolerances (locationTolerance in feet, angleTolerance in degrees).
        // The mismatchReason is set to describe what differs.
        // If the count differs, geometry checks are skipped.
        static bool InstancesMatch(ArrangementInstance[] generated, List<ArrangementInstance> existing,
            out string mismatchReason, double locationTolerance = 0.01, double angleTolerance = 0.1)
        {
            mismatchReason = string.Empty;
            // A count difference returns before any geometry is checked, so only the count message
            // is reported.
            if (generated.Length != existing.Count)
            {
                mismatchReason = "The number of luminaires has changed in Revit and no longer matches this arrangement. Click Restore to make it editable.";
                return false;
            }
            // Equal counts of zero count as a match, with an empty reason.
            if (generated.Length == 0) return true;

            foreach (var gen in generated)
            {
                // Locations match per axis within locationTolerance, a box rather than a distance.
                // The first existing instance inside that box is used for the angle and type
                // checks.
                var match = existing.FirstOrDefault(ex =>
                    Math.Abs(gen.Location.X - ex.Location.X) < locationTolerance &&
                    Math.Abs(gen.Location.Y - ex.Location.Y) < locationTolerance &&
                    Math.Abs(gen.Location.Z - ex.Location.Z) < locationTolerance);

                if (match == null)
                {
                    mismatchReason = "One or more luminaires have been moved in Revit and no longer match this arrangement. Click Restore to make it editable.";
                    return false;
                }

                if (!AnglesMatch(gen.Orientation, match.Orientation, angleTolerance) ||
                    !AnglesMatch(gen.Tilt, match.Tilt, angleTolerance) ||
                    !AnglesMatch(gen.Roll, match.Roll, angleTolerance))
                {
                    mismatchReason = "One or more luminaires have been rotated in Revit and no longer match this arrangement. Click Restore to make it editable.";
                    return false;
                }

                // Product type is compared only when both ids are set. An empty id on either side
                // never causes a mismatch.
                if (gen.ProductDefinitionId != Guid.Empty && match.ProductDefinitionId != Guid.Empty
                    && gen.ProductDefinitionId != match.ProductDefinitionId)
                {
                    mismatchReason = "The luminaire type has been changed in Revit and no longer matches this arrangement. Click Restore to make it editable.";
                    return false;
                }
            }
            return true;
        }

        internal static bool AnglesMatch(double angle1, double angle2, double tolerance)
        {
            // A raw comparison runs first. Each negative angle is then shifted by 360 once, so -90
            // and 270 match (270 vs 270). Both values are in degrees.
            if (Math.Abs(angle1 - angle2) < tolerance) return true;
            if (angle1 < 0) angle1 += 360;
            if (angle2 < 0) angle2 += 360;
            return Math.Abs(angle1 - angle2) < tolerance;
        }

        public static XYZ GetLumLabelOffset(BlockDefinition def)
        {
            if (def == null)
                return default;

            // Use BoundingBox instead of plane-sweep FilledRegion.
            // The geometric BoundingBox is computed from primitives only
            // (no wall extension), so it naturally fits the product shape
            // and gives a reasonable offset for the tag label.
            BoundingBox box = def.BoundingBox();
            if (box == null || !box.IsValid)
                return default;

            // Offset label to the north-east corner of the bounding box.
            var maxPt = box.Max;
            double maxX = maxPt.X;
            double maxY = maxPt.Y;

            // Infinite or NaN corners fall back to the default offset rather than placing the tag
            // there.
            if (double.IsInfinity(maxX) || double.IsInfinity(maxY) || double.IsNaN(maxX) || double.IsNaN(maxY))
                return default;

            return new XYZ(maxX, maxY, 0);
        }

        private static IArrangementStrategy CreateStrategyFromTypeName(string typeName)
        {
            if (StrategyFactory != null)
            {
                var strategy = StrategyFactory(typeName);
                if (strategy != null)
                    return strategy;
            }
            return null;
        }

        #endregion

        private BoundingBox GetBounds()
        {
            if (Source == null) return new BoundingBox();

            BlockInsert insert = Source as BlockInsert;

            if (insert != null)
            {
                var def = insert.BlockDefinition;
                // A block insert is measured by its definition's bounds, so the result does not
                // depend on where the insert sits.
                return def?.BoundingBox() ?? new BoundingBox();
            }
            else return Source.BoundingBox();
        }

        private OrientationMatrix GetOrientation()
        {
            BlockInsert insert = Source as BlockInsert;

            if (insert != null)
            {
                insert.Orientation = Settings.Orientation ?? 0;
                insert.Tilt = Settings.Tilt ?? 0;
                insert.Roll = Settings.Roll ?? 0;

                return insert.OrientationMatrix;
            }
            else return new OrientationMatrix();
        }

        internal HydratedSettings GetHydratedSettings(IProjectData data, Region region = null, BoundingBox viewBounds = null, RoomReflectanceInferrer inferrer = null)
        {
            var filledSettings = new HydratedSettings { Settings = Settings };

            // An explicit region wins over Settings.RoomId. Bounds come from that region only,
            // otherwise from the view.
            filledSettings.Room =
                region ??
                (!Settings.RoomId.HasValue ? null : data?.GetEntity<Region>(Settings.RoomId.Value));

            filledSettings.Bounds = region?.BoundingBox() ?? viewBounds;

            filledSettings.Luminaire = !Settings.ProductDefinitionId.HasValue ? null : data?.GetEntity<BaseProductDefinition>(Settings.ProductDefinitionId.Value);

            filledSettings.ExistingInstances = new List<ArrangementInstance>();

            // An inferrer is created only when there is project data, a room and a positive target
            // illuminance, the same conditions under which reflectances are applied.
            if (inferrer == null && data != null && filledSettings.Room != null && (filledSettings.Settings.AverageIlluminance ?? 0) > 0)
                inferrer = new RoomReflectanceInferrer(data, null, null);

            ApplyRoomReflectances(filledSettings, inferrer);
            return filledSettings;
        }

        internal HydratedSettings GetHydratedSettings(BaseProductDefinition luminaire, Region region = null, BoundingBox viewBounds = null, List<ArrangementInstance> existingInstances = null, RoomReflectanceInferrer inferrer = null)
        {
            var filledSettings = new HydratedSettings { Settings = Settings };
            filledSettings.Room = region;
            filledSettings.Bounds = region?.BoundingBox() ?? viewBounds;
            // The luminaire is accepted only when its id equals Settings.ProductDefinitionId.
            // Otherwise it is null, and no product data is pushed to Source.
            filledSettings.Luminaire = (Settings.ProductDefinitionId.HasValue && luminaire != null && luminaire.Id == Settings.ProductDefinitionId.Value) ? luminaire : null;
            filledSettings.ExistingInstances = existingInstances ?? new List<ArrangementInstance>();

            ApplyRoomReflectances(filledSettings, inferrer);
            return filledSettings;
        }

        private void ApplyRoomReflectances(HydratedSettings hydrated, RoomReflectanceInferrer inferrer)
        {
            if (inferrer != null && hydrated.Room != null && (hydrated.Settings.AverageIlluminance ?? 0) > 0)
            {
                var reflectances = inferrer.InferReflectances(hydrated.Room);
                hydrated.CeilingReflectance = reflectances.Ceiling;
                hydrated.WallReflectance = reflectances.Walls;
                hydrated.FloorReflectance = reflectances.Floor;
            }
        }

        public void SetStrategy(IArrangementStrategy strategy)
        {
            ArrangementStrategy = strategy;
        }

        public IArrangementStrategy GetStrategy()
        {
            return ArrangementStrategy;
        }

        // Work out the perimeter coordinates based on the arrangement settings
        // and bounding box.
        //
        private void SetPerimeter()
        {
            List<XYZ> vertices = new List<XYZ>();

            if (Settings.IsPathBased)
            {
                vertices.AddRange(Settings.PathPoints);

                _bounds = new BoundingBox();
                foreach (var pt in vertices)
                {
                    // Only the bounds are raised by MountingHeight. The path perimeter keeps the
                    // raw points.
                    _bounds.Add(pt + new XYZ(0, 0, Settings.MountingHeight));
                }
            }
            else if (Settings.IsRectangleBased)
            {
                // Pt2 is the shared corner, and the fourth corner is Pt1 - Pt2 + Pt3. For example,
                // Pt1=(0,2), Pt2=(0,0) and Pt3=(3,0) give (3,2). Pt1 is repeated to close the
                // outline, giving five vertices.
                XYZ y = Settings.Pt1 - Settings.Pt2;
                XYZ x = Settings.Pt3 - Settings.Pt2;
                XYZ nY = XYZ.Normalize(y);
                XYZ nX = XYZ.Normalize(x);
                // nZ = nX × nY gives the normal along which the mounting height is applied.
                XYZ nZ = XYZ.CrossProduct(nX, nY);
                XYZ suspensionCorrection = (Settings.MountingHeight * nZ);

                vertices.Add(Settings.Pt1 + suspensionCorrection);
                vertices.Add(Settings.Pt2 + suspensionCorrection);
                vertices.Add(Settings.Pt3 + suspensionCorrection);
                vertices.Add((Settings.Pt1 - Settings.Pt2) + Settings.Pt3 + suspensionCorrection);
                vertices.Add(Settings.Pt1 + suspensionCorrection);

                _bounds = new BoundingBox(vertices);
            }
            else if (Settings.IsArcBased)
            {
                if (ArcGeometry.TryComputeArc(Settings.ArcStart.Value, Settings.ArcEnd.Value, Settings.ArcTangentPt.Value,
                        out var center, out var radius, out var start, out var end, out var cw))
                {
                    var sweep = ArcGeometry.ComputeSweep(start, end, cw);
                    // With 32 steps there are 33 vertices, because both arc ends are included.
                    // start and sweep are in degrees and are converted to radians per vertex.
                    const int steps = 32;
                    for (int i = 0; i <= steps; i++)
                    {
                        var angle = (start + sweep * i / steps) * Math.PI / 180.0;
                        vertices.Add(new XYZ(
                            center.X + radius * Math.Cos(angle),
                            center.Y + radius * Math.Sin(angle),
                            center.Z));
                    }
                }
                else
                {
                    // When the arc cannot be computed, the perimeter falls back to the two end
                    // points.
                    vertices.Add(Settings.ArcStart.Value);
                    vertices.Add(Settings.ArcEnd.Value);
                }

                _bounds = new BoundingBox(vertices);
            }
            else if (Settings.IsCircleBased)
            {
                var center = Settings.CircleCenter.Value;
                var edge = Settings.CircleEdgePt.Value;
                var r = XYZ.Distance(center, edge);
                // With 64 steps there are 65 vertices, and the last one repeats the first to close
                // the ring.
                const int steps = 64;
                for (int i = 0; i <= steps; i++)
                {
                    var angle = 2.0 * Math.PI * i / steps;
                    vertices.Add(new XYZ(
                        center.X + r * Math.Cos(angle),
                        center.Y + r * Math.Sin(angle),
                        center.Z));
                }

                _bounds = new BoundingBox(vertices);
            }

            // No shape flag set leaves an empty perimeter. This warning then overwrites the
            // strategy warning.
            if (vertices.Count == 0)
            {
                LayoutWarnings = "Invalid arrangement perimeter points.";
            }

            Perimeter = vertices.ToArray();
        }

        // Work out the perimeter coordinates based on the Room level
        // and bounding box.
        //
        private void SetPerimeter(Region room)
        {
            if (room != null)
            {
                var ceiling = room.GetCeiling();
                if (ceiling != null)
                {
                    Perimeter = ceiling.GetEdgeVertices();

                    // A positive suspension lowers the ceiling outline by that length. The early
                    // return keeps bounds from the lowered outline instead of the room box.
                    if (Settings.SuspensionLength is > 0.0)
                    {
                        XYZ drop = new XYZ(0, 0, (double)Settings.SuspensionLength);
                        Perimeter = ceiling.GetEdgeVertices().Select(x => x - drop).ToArray();

                        _bounds = new BoundingBox(Perimeter);
                        return;
                    }
                }

                var floor = room.GetFloor();
                if (floor != null)
                {
                    // unknown whether convex
                    var fromMesh = floor.BoundingBox();

                    // Without a ceiling, Settings.Pt1–Pt3 are overwritten with floor box corners
                    // at the floor's minimum Z. Pt1 is min-X/max-Y, Pt2 is the minimum, and Pt3 is
                    // max-X/min-Y.
                    Settings.Pt1 = new XYZ(fromMesh.Min.X, fromMesh.Max.Y, fromMesh.Min.Z);
                    Settings.Pt2 = fromMesh.Min;
                    Settings.Pt3 = new XYZ(fromMesh.Max.X, fromMesh.Min.Y, fromMesh.Min.Z);
                }

                _bounds = new BoundingBox(room.BoundingBox());
            }
        }

        public XYZ[] GetBoundary()
        {
            if (Settings.IsPathBased) return Settings.PathPoints;
            return Perimeter;
        }

        public IDrawingEntity[] GetInstances()
        {
            return _instances.ToArray();
        }

        //To avoid retrieving photometric webs for every product insert (which are shared) they are
        //retrieved from the Drawing collective at the project level.  Here we fill-in the web values
        //from the active drawing's block definitions.
        //
        public void PopulatePhotometricWebs(Dictionary<Guid, BlockDefinition> webLookup)
        {
            // An empty lookup returns early. Inserts without a matching web id keep their current
            // web.
            if(webLookup.Count == 0)return;

            //Source product (e.g. from Settings- applied to luminaire by default.)
            var insert = Source as ProductInsert;

            if (insert != null)
                if (insert.PhotometricWebBlockDefinitionId.HasValue)
                    if (insert.PhotometricWebBlockDefinitionId.Value != Guid.Empty)
                        if (webLookup.TryGetValue(insert.PhotometricWebBlockDefinitionId.Value, out BlockDefinition def))
                            insert.PhotometricWeb = def;

            //Calculated instance locations
            foreach (var entity in _instances)
            {
                var inst = entity as ProductInsert;
                if (inst != null && inst.PhotometricWebBlockDefinitionId.HasValue)
                    if (inst.PhotometricWebBlockDefinitionId.Value != Guid.Empty)
                        if (webLookup.TryGetValue(inst.PhotometricWebBlockDefinitionId.Value, out BlockDefinition def))
                            inst.PhotometricWeb = def;
            }

        }

        //To avoid retrieving block definitions (geometry/symbols) for every block insert (which are
        //shared across the project) they are retrieved from the Drawing collective at the project level.
        //Here we fill-in the block definition values from the active drawing's block definitions.
        //
        public void PopulateBlockDefinitions(BlockDefinition blockDefinitionLookup)
        {
            // The one definition passed in is assigned to Source and to every instance that has a
            // non-empty block id.
            if (blockDefinitionLookup == null) return;

            var insert = Source as BlockInsert;
            if (insert != null && insert.BlockDefinitionId.HasValue
                && insert.BlockDefinitionId.Value != Guid.Empty)
                insert.BlockDefinition = blockDefinitionLookup;

            foreach (var entity in _instances)
            {
                var inst = entity as BlockInsert;
                if (inst != null && inst.BlockDefinitionId.HasValue
                    && inst.BlockDefinitionId.Value != Guid.Empty)
                    inst.BlockDefinition = blockDefinitionLookup;
            }
        }

        public override BoundingBox BoundingBox()
        {
            if (_bounds == null) return new BoundingBox();

            return _bounds;
        }

        // @NOTE The semantics of moving an arrangement aren't very clear since it is
        // a logically generated thing.  We could equally bring the settings back to
        // the origin and generate a new one, but that would change its appearance if we've
        // moved it.
        //
        // Long story short, the issue is that once we've moved such an environment
        // it is no-longer clear whether we've moved the instances and perimeter.  So,
        // for now we'll just use the simple semantics suggested by our provenance
        // steered by our GUI choices.
        //
        // Setting Room movement to null means that the arrangement is unknown
        // in the room context.  In Revit this means removing an associative relation.
        //
        public override void Move(XYZ displacement)
        {
            // Room-based arrangements take their shape from the room, so they cannot be displaced.
            if (Settings.RoomId.HasValue) throw new InvalidOperationException("Cannot move an arrangement based on a room. Explode arrangement first.");

            if (Settings.IsPathBased)
            {
                for (int i = 0; i < Settings.PathPoints.Length; i++)
                {
                    Settings.PathPoints[i] += displacement;
                }
            }
            else if (Settings.IsRectangleBased)
            {
                Settings.Pt1 += displacement;
                Settings.Pt2 += displacement;
                Settings.Pt3 += displacement;
            }
            else if (Settings.IsArcBased)
            {
                // Adding to a null nullable point leaves it null.
                Settings.ArcStart = Settings.ArcStart + displacement;
                Settings.ArcEnd = Settings.ArcEnd + displacement;
                Settings.ArcTangentPt = Settings.ArcTangentPt + displacement;
            }
            else if (Settings.IsCircleBased)
            {
                Settings.CircleCenter = Settings.CircleCenter + displacement;
                Settings.CircleEdgePt = Settings.CircleEdgePt + displacement;
            }

            // Instances and perimeter are moved directly, so the arrangement does not need
            // regenerating.
            foreach (var instance in _instances)
            {
                instance.Move(displacement);
            }   

            for (int i = 0; i < Perimeter.Length; i++)
            {
                Perimeter[i] += displacement;
            }

            if (_bounds != null && _bounds.IsValid)
                _bounds = new BoundingBox(new[] { _bounds.Min + displacement, _bounds.Max + displacement });
        }

        // @NOTE The semantics of rotating an arrangement aren't very clear since it is
        // a logically generated thing.  We could equally bring the settings back to
        // the origin and generate a new one, but that would change its appearance if we've
        // moved it.
        //
        // Long story short, the issue is that once we've moved such an environment
        // it is no-longer clear whether we've moved the instances and perimeter.  So, 
        // for now we'll just use the simple semantics suggested by our provenance
        // steered by our GUI choices.
        //
        // Setting Room movement to null means that the arrangement is unknown
        // in the room context.  In Revit this means removing an associative relation.
        //
        public override void Rotate(XYZ basepoint, double angleInDegrees)
        {
        }

        // Create a deep copy of the drawing entity.
        //
        public override IDrawingEntity Duplicate()
        {
            // Instances are duplicated one by one, so the copy shares no instance objects with
            // this arrangement.
            Arrangement arrangement = (Arrangement)base.Duplicate();

            List<BaseDrawingEntity> instances = new List<BaseDrawingEntity>();
            foreach (var instance in _instances)
            {
                instances.Add((BaseDrawingEntity)instance.Duplicate());
            }

            arrangement._instances.Clear();
            arrangement._instances.AddRange(instances);

            return arrangement;
        }

        /// <summary>
        /// Create a mirrored copy of the drawing entity.
        /// @NOTE Mirrors existing instances and re-calculates mirrored instances 
        ///       for grid arrangement strategy.
        ///       To improve, we should determine how mirrored positions occur analytically
        ///       based on the grid parameters.
        /// @NOTE The arrangement uses a separate field for its location/perimeter so needs
        ///        its own mirroring operation rather than subclass the base implementation.
        /// @NOTE To satisfy the Revit API contract- IFC export, we do not create a dedicated
        ///       Revit Group here. The IDrawingEntity is polymorphic to allow this to be done
        ///       in the Revit environment.
        ///       We may also consider using a Strategy pattern in future to call different implementations.
        /// </summary>
        /// <param name="mirrorPlane"></param>
        /// <returns></returns>
        public override IDrawingEntity Mirror(MirrorPlane mirrorPlane)
        {
            Arrangement arrangement = (Arrangement)Duplicate();

            //Mirrored copies are not room associated, arrangement and room perimeter are
            //symmetric.
            arrangement.Settings.RoomId = null;

            if (arrangement.Settings.IsPathBased)
            {
                for (int i = 0; i < arrangement.Settings.PathPoints.Length; i++)
                {
                    arrangement.Settings.PathPoints[i] = mirrorPlane.MirrorPoint(arrangement.Settings.PathPoints[i]);
                }
            }
            else if (arrangement.Settings.IsRectangleBased)
            {
                // The correction frame is taken from this arrangement's own points before
                // mirroring.
                var nX = XYZ.Normalize(Settings.Pt3 - Settings.Pt2);  //length
                var nY = XYZ.Normalize(Settings.Pt1 - Settings.Pt2);  //width
                var nZ = XYZ.CrossProduct(nX, nY);
                var mirroringMatrix = new OrientationMatrix(nX, nY, nZ);

                //correction angles
                var orientationCorrection = (Settings.Orientation ?? 0) - mirroringMatrix.OrientationDegrees;
                var tiltCorrection = (Settings.Tilt ?? 0) - mirroringMatrix.TiltDegrees;
                var rollCorrection = (Settings.Roll ?? 0) - mirroringMatrix.RollDegrees;


                XYZ Pt1 = mirrorPlane.MirrorPoint(arrangement.Settings.Pt1);
                XYZ Pt2 = mirrorPlane.MirrorPoint(arrangement.Settings.Pt2);
                XYZ Pt3 = mirrorPlane.MirrorPoint(arrangement.Settings.Pt3);

                //rotate 180 degrees to retain the same placement.
                arrangement.Settings.Pt1 = Pt3;
                arrangement.Settings.Pt2 = Pt2;
                arrangement.Settings.Pt3 = Pt1;

                (arrangement.Settings.QuantityRow, arrangement.Settings.QuantityColumn) = (arrangement.Settings.QuantityColumn, arrangement.Settings.QuantityRow);
                (arrangement.Settings.SpacingRow, arrangement.Settings.SpacingColumn) = (arrangement.Settings.SpacingColumn, arrangement.Settings.SpacingRow);


                var nXArrangement = XYZ.Normalize(arrangement.Settings.Pt3 - arrangement.Settings.Pt2);  //length
                var nYArrangement = XYZ.Normalize(arrangement.Settings.Pt1 - arrangement.Settings.Pt2);  //width
                var nZArrangement = XYZ.CrossProduct(nXArrangement, nYArrangement);
                var newOrientation = new OrientationMatrix(nXArrangement, nYArrangement, nZArrangement);

                //Orientation correction + 90 degrees because we've mirrored the plane on the X-axis.
                arrangement.Settings.Orientation = newOrientation.OrientationDegrees - orientationCorrection - 90;

                arrangement.Settings.Tilt = newOrientation.TiltDegrees - tiltCorrection;
                arrangement.Settings.Roll = newOrientation.RollDegrees - rollCorrection;

                var testInsert = arrangement.Source as BlockInsert;

                // The Source insert gets the mirrored angles so the next generation orients new
                // copies the same way.
                if (testInsert != null)
                {
                    testInsert.Orientation = arrangement.Settings.Orientation.Value;
                    testInsert.Tilt = arrangement.Settings.Tilt.Value;
                    testInsert.Roll = arrangement.Settings.Roll.Value;
                }
            }
            else if (arrangement.Settings.IsArcBased)
            {
                arrangement.Settings.ArcStart = mirrorPlane.MirrorPoint(arrangement.Settings.ArcStart.Value);
                arrangement.Settings.ArcEnd = mirrorPlane.MirrorPoint(arrangement.Settings.ArcEnd.Value);
                arrangement.Settings.ArcTangentPt = mirrorPlane.MirrorPoint(arrangement.Settings.ArcTangentPt.Value);
            }
            else if (arrangement.Settings.IsCircleBased)
            {
                arrangement.Settings.CircleCenter = mirrorPlane.MirrorPoint(arrangement.Settings.CircleCenter.Value);
                arrangement.Settings.CircleEdgePt = mirrorPlane.MirrorPoint(arrangement.Settings.CircleEdgePt.Value);
            }

            foreach (var instance in arrangement.GetInstances())
            {
                var pInsert = instance as BlockInsert;

                if (pInsert != null)
                {
                    // Move takes a displacement, so the offset from the current base point to its
                    // mirrored point is applied.
                    var mirroredBase = mirrorPlane.MirrorPoint(pInsert.Basepoint);
                    pInsert.Move(mirroredBase - pInsert.Basepoint);
                    pInsert.OrientationMatrix = mirrorPlane.MirrorLuminaireOrientation(pInsert.OrientationMatrix);
                }
            }


            // The perimeter is mirrored point by point to stay aligned with the mirrored settings.
            for (int i = 0; i < arrangement.Perimeter.Length; i++)
            {
                arrangement.Perimeter[i] = mirrorPlane.MirrorPoint(arrangement.Perimeter[i]);
            }

            return arrangement;
        }
    }
}
