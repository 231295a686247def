/*
 * Builds the protobuf-net type model that persists drawing entities, geometry, calculation grids,
 * arrangements, views and their settings. DefineEntityMetaInfo falls back to the default model
 * when given null and hands the model to DefineEntityModel. DefineEntityModel registers each type
 * with explicit numeric tags and links derived types to their bases through AddSubType, all under
 * one guard so a model is set up once. The nested ProtoColor struct stands in for
 * System.Drawing.Color on the wire, and IntArrayWrapper carries an int array as a message of its
 * own. These tags are the stored format: data is read back by number, so renumbering a member
 * changes how earlier data is read.
 */
using DomainData.Arrangement;
using DomainData.Calc;
using DomainData.ColorMath;
using DomainData.DrawingEntity;
using DomainData.Display;
using DomainData.Entity.Products;
using ProtoBuf;
using ProtoBuf.Meta;
using System;
using System.Numerics;
using DrawingColor = System.Drawing.Color;

namespace Infrastructure.Persistance.Serialization;

internal static class DrawingEntityModel
{
    /// <summary>
    /// Surrogate for System.Drawing.Color, registered at the SetSurrogate call below. protobuf-net
    /// converts each Color to this struct through the implicit operators when writing and back when
    /// reading, so only the packed ARGB value is stored.
    /// </summary>
    [ProtoContract]
    private struct ProtoColor
    {
        /// <summary>
        /// FixedSize always stores four bytes. As a varint, any value of 0x10000000 or more would
        /// take five bytes, which covers every color with alpha of 0x10 or above, including all
        /// opaque ones.
        /// </summary>
        [ProtoMember(1, DataFormat = DataFormat.FixedSize)]
        public uint argb;
        /// <summary>
        /// The casts only reinterpret the 32 bits. Opaque red has ToArgb() = -65536 and is stored
        /// as 0xFFFF0000 (4294901760). Casting back to int gives -65536 again, so FromArgb restores
        /// A=255, R=255, G=0, B=0.
        /// </summary>
        public static implicit operator DrawingColor(ProtoColor c) => DrawingColor.FromArgb((int) c.argb);
        public static implicit operator ProtoColor(DrawingColor c) => new ProtoColor { argb = (uint) c.ToArgb() };
    }
    /// <summary>
    /// Wraps an int array in its own message type, registered further down with Values under tag 1.
    /// </summary>
    [ProtoContract]
    public class IntArrayWrapper
    {
        /// <summary>
        /// An empty array writes no elements, so when such data is read nothing is assigned here,
        /// and Values keeps this initializer rather than ending up null.
        /// </summary>
        [ProtoMember(1)]
        public int[] Values { get; set; } = System.Array.Empty<int>(); // Always initialize!

        public IntArrayWrapper() { }
        public IntArrayWrapper(int[] values) { Values = values; }

        /// <summary>
        /// A null wrapper and a null Values both convert to an empty array, so this conversion
        /// never hands callers null.
        /// </summary>
        public static implicit operator int[](IntArrayWrapper wrapper) => wrapper?.Values ?? System.Array.Empty<int>();
        /// <summary>
        /// Holds the given array by reference. A null array gives a wrapper whose Values is null,
        /// which the conversion above turns back into an empty array.
        /// </summary>
        public static implicit operator IntArrayWrapper(int[] values) => new IntArrayWrapper(values);
    }
    /// <summary>
    /// A null model means RuntimeTypeModel.Default, so the registrations then land on the
    /// process-wide default model that other protobuf-net callers share.
    /// </summary>
    public static RuntimeTypeModel DefineEntityMetaInfo(RuntimeTypeModel model)
    {
        model ??= RuntimeTypeModel.Default;
        model = DefineEntityModel(model);
        return model;
    }

    /// <summary>
    /// Expects a non-null model, which DefineEntityMetaInfo supplies. The passed model is changed
    /// in place and the same instance is returned, so the argument and the result are
    /// interchangeable.
    /// </summary>
    public static RuntimeTypeModel DefineEntityModel(RuntimeTypeModel model)
    {
        // XYZ marks the whole set: once it is defined on this model, every registration below is
        // skipped, so a repeat call on the same model changes nothing. If other code adds XYZ
        // first, none of these types get registered here.
        if (!model.IsDefined(typeof(XYZ)))
        {
            // Passing false turns off protobuf-net's default behaviour for the type, so only the
            // tags added here are serialized. A new field stays out of stored data until it is
            // given a tag in this method.
            var basicType = model.Add(typeof(XYZ), false);
            basicType.Add(1, "X");
            basicType.Add(2, "Y");
            basicType.Add(3, "Z");

            var xyType = model.Add(typeof(XY), false);
            xyType.Add(1, "X");
            xyType.Add(2, "Y");

            var transformType = model.Add(typeof(Transform), false);
            transformType.Add(1, "Basepoint");
            transformType.Add(2, "Rotation");
            transformType.Add(3, "Scale");

            var stripType = model.Add(typeof(Strip), false);
            stripType.Add(1, "Indices");

            // System.Numerics.Vector2 exposes public X and Y fields, mapped the same way as the XY
            // type above.
            var xy = model.Add(typeof(Vector2), false);
            xy.Add(1, "X");
            xy.Add(2, "Y");

            var oro = model.Add(typeof(OrientationMatrix), false);
            oro.Add(1, "I");
            oro.Add(2, "J");
            oro.Add(3, "K");
            // String names, unlike nameof, are not checked by the compiler. Renaming _tilt, _roll
            // or _orientation on OrientationMatrix is only noticed when protobuf-net resolves the
            // name as this method runs.
            oro.Add(4, "_tilt");
            oro.Add(5, "_roll");
            oro.Add(6, "_orientation");

            // Color — struct in Drawing assembly
            var colorMeta = model.Add(typeof(DrawingColor), false);
            // Color is mapped through the ProtoColor surrogate rather than by members, so any
            // member of type Color registered below is written as a single fixed 32-bit ARGB
            // value.
            colorMeta.SetSurrogate(typeof(ProtoColor));

            // Lets members typed as IntArrayWrapper be written as a nested message, with the array
            // under tag 1.
            model.Add(typeof(IntArrayWrapper), false)
                .Add(1, nameof(IntArrayWrapper.Values));


            // Base types
            var beMeta = model.Add(typeof(BaseDrawingEntity), false)
                .Add(2, nameof(BaseDrawingEntity.DrawingId))
                .Add(3, nameof(BaseDrawingEntity.IsVisible))
                .Add(4, "_bounds")
                .AddSubType(100, typeof(BlockDefinition))
                .AddSubType(101, typeof(BlockInsert))
                .AddSubType(102, typeof(Polygon))
                .AddSubType(103, typeof(Polyline3))
                .AddSubType(104, typeof(Mesh))
                .AddSubType(105, typeof(RenderMesh))
                .AddSubType(106, typeof(Region))
                .AddSubType(107, typeof(PlanerPolygon))
                .AddSubType(108, typeof(Arc))
                .AddSubType(109, typeof(Arrow))
                .AddSubType(110, typeof(DomainData.DrawingEntity.Point))
                .AddSubType(111, typeof(ProjectExtents))
                .AddSubType(112, typeof(RevitText))
                .AddSubType(113, typeof(ScreenAlignedText))
                .AddSubType(114, typeof(WitnessLine))
                .AddSubType(115, typeof(Workplane))
                .AddSubType(116, typeof(Arrangement))
                .AddSubType(117, typeof(View));

            // Derived types
            var polyline = model.Add(typeof(Polyline3), false)
                .Add(1, nameof(Polyline3.Vertices))
                .Add(2, nameof(Polyline3.Color))
                .Add(3, nameof(Polyline3.Style))
                .Add(4, nameof(Polyline3.IsUIDrawingEntity))
                .AddSubType(100, typeof(RevitPolyline3));

            // Subtype tags are scoped to their base: BaseDrawingEntity keeps its members at 2 to 4
            // and its subtypes at 100 to 117, while Polyline3 reuses 100 for its own subtype
            // without a clash. A RevitPolyline3 is written as BaseDrawingEntity field 103, which
            // holds a Polyline3 message whose field 100 holds tag 1 below. Unlike the other
            // registrations, this one passes true, so protobuf-net's default behaviour also
            // applies to this type alongside the explicit tag.
            model.Add(typeof(RevitPolyline3), true, CompatibilityLevel.NotSpecified)
                .Add(1, nameof(RevitPolyline3.RevitCategoryId));

            var lineStyle = model.Add(typeof(LineStyle), false);
            lineStyle.Add(1, "Pattern");
            lineStyle.Add(2, "Thickness");

            var arcType = model.Add(typeof(Arc), false);
            arcType.Add(1, "Transform");
            arcType.Add(2, "Radius");
            arcType.Add(3, "StartAngle");
            arcType.Add(4, "EndAngle");
            arcType.Add(5, "Color");
            arcType.Add(6, "Style");
            arcType.Add(7, "IsUIDrawingEntity");

            var arrowType = model.Add(typeof(Arrow), false);
            arrowType.Add(1, "Location");
            arrowType.Add(2, "Direction");
            arrowType.Add(3, "Color");
            arrowType.Add(4, "IsUIDrawingEntity");

            var workplaneType = model.Add(typeof(Workplane), false);
            workplaneType.Add(1, "Location");
            workplaneType.Add(2, "Direction");
            workplaneType.Add(3, "Color");
            workplaneType.Add(4, "Size");

            // Fully qualified: this is the drawing-entity Point, subtype 110 of BaseDrawingEntity,
            // kept apart from DomainData.Calc.Point registered further down.
            var pointType = model.Add(typeof(DomainData.DrawingEntity.Point), false);
            pointType.Add(1, "Location");
            pointType.Add(2, "Style");
            pointType.Add(3, "Color");
            pointType.Add(4, "IsUIDrawingEntity");

            var plabelType = model.Add(typeof(RevitText), false);
            plabelType.Add(1, "Content");
            plabelType.Add(2, "Position");
            plabelType.Add(3, "Properties");
            plabelType.Add(4, "RevitCategoryId");

            var ptp = model.Add(typeof(TextProperty), false);
            ptp.Add(1, "Color");
            ptp.Add(2, "LineThickness");
            ptp.Add(3, "IsBold");
            ptp.Add(4, "IsItalic");
            ptp.Add(5, "IsUnderlined");
            ptp.Add(6, "IsTransparent");
            ptp.Add(7, "BaseDirection");
            ptp.Add(8, "UpDirection");
            ptp.Add(9, "Height");
            ptp.Add(10, "Width");
            ptp.Add(11, "FontFamily");
            ptp.Add(12, "FontHeight");
            ptp.Add(13, "HorizontalAlignment");
            ptp.Add(14, "VerticalAlignment");

            var textType = model.Add(typeof(ScreenAlignedText), false);
            textType.Add(1, "Content");
            textType.Add(2, "Position");
            textType.Add(3, "Properties");
            textType.Add(4, "IsUIDrawingEntity");

            // ScreenTextProperty is nested inside ScreenAlignedText and has its own tag numbering,
            // independent of TextProperty above.
            var stp = model.Add(typeof(ScreenAlignedText.ScreenTextProperty), false);
            stp.Add(1, "Color");
            stp.Add(2, "FontFamily");
            stp.Add(3, "FontHeight");
            stp.Add(4, "IsLockedSize");
            stp.Add(5, "Offset");
            stp.Add(6, "HorizontalAlignment");
            stp.Add(7, "VerticalAlignment");

            var wplType = model.Add(typeof(WitnessLine), false)
                .Add(1, nameof(WitnessLine.Vertices))
                .Add(2, nameof(WitnessLine.Color))
                .Add(3, nameof(WitnessLine.Style))
                .Add(4, nameof(WitnessLine.TextSize))
                .Add(5, nameof(WitnessLine.ShowAngle))
                .Add(6, nameof(WitnessLine.IsUIDrawingEntity));

            // BlockDefinition.cs
            var defType = model.Add(typeof(BlockDefinition), false)
                .Add(1, nameof(BlockDefinition.Name))
                .Add(2, nameof(BlockDefinition.RevitCategoryId))
                .Add(3, nameof(BlockDefinition.Symbol))
                .Add(4, nameof(BlockDefinition.IsBuildingDrawingEntity));

            // BlockInsert.cs
            var insType = model.Add(typeof(BlockInsert), false)
                .Add(1, nameof(BlockInsert.BlockDefinitionId))
                .Add(2, nameof(BlockInsert.Transform))
                .Add(3, nameof(BlockInsert.IsBuildingDrawingEntity))
                .AddSubType(100, typeof(ProductInsert));

            // ProductInsert.cs
            var pi = model.Add(typeof(ProductInsert), false);
            // ProductInsert sits two levels below the base. BaseDrawingEntity field 101 holds the
            // BlockInsert message, and that message's field 100 holds these nine tags. A new
            // member takes an unused tag such as 10, because reusing 1 to 9 would make older data
            // fill the wrong member.
            pi.Add(1, nameof(ProductInsert.ProductDefinitionId));
            pi.Add(2, nameof(ProductInsert.Tag));
            pi.Add(3, nameof(ProductInsert.TagOffset));
            pi.Add(4, nameof(ProductInsert.IsRevitPlaceholder));
            pi.Add(5, nameof(ProductInsert.ShowPhotometricWeb));
            pi.Add(6, nameof(ProductInsert.ShowAuditWarning));
            pi.Add(7, nameof(ProductInsert.ShowTag));
            pi.Add(8, nameof(ProductInsert.Properties));
            pi.Add(9, nameof(ProductInsert.PhotometricWebBlockDefinitionId));

            // Products/BaseInstanceProperties.cs
            var bipType = model.Add(typeof(BaseInstanceProperties), false)
                .Add(1, nameof(BaseInstanceProperties.Name))
                .Add(2, nameof(BaseInstanceProperties.ParentInsertId))
                .AddSubType(100, typeof(LuminaireInstance));

            // Products/LuminaireInstance.cs
            var lType = model.Add(typeof(LuminaireInstance), false)
                .Add(1, nameof(LuminaireInstance.LightLossFactor));

            // Mesh.cs
            var meshType = model.Add(typeof(Mesh), false)
                .Add(1, nameof(Mesh.Color))
                .Add(2, nameof(Mesh.Vertices))
                .Add(3, nameof(Mesh.Normals))
                .Add(4, nameof(Mesh.Indices))
                .Add(5, nameof(Mesh.EdgeSegments))
                .Add(6, nameof(Mesh.RevitMaterialId))
                .Add(7, nameof(Mesh.OverrideMaterialId))
                .Add(8, nameof(Mesh.IsDisplayFill))
                .Add(9, nameof(Mesh.RevitCategoryId))
                .Add(10, nameof(Mesh.IsTwoSided));

            // Edge is not one of the BaseDrawingEntity subtypes; it is registered on its own so
            // that any member of type Edge has a contract.
            model.Add(typeof(Edge), false)
                .Add(1, nameof(Edge.Vertices));

            // Polygon.cs
            var polygonType = model.Add(typeof(Polygon), false)
                .Add(1, nameof(Polygon.Color))
                .Add(2, nameof(Polygon.Vertices))
                .Add(3, nameof(Polygon.Normal))
                .Add(4, nameof(Polygon.IsFilled))
                .Add(5, nameof(Polygon.Area))
                .Add(6, nameof(Polygon.Center));

            // RenderMesh maps its members by string name. ToneMap and ColorHSV are registered
            // right after it so that members of those types can be written as nested messages.
            var octType = model.Add(typeof(RenderMesh), false);
            octType.Add(1, "LocalVertices");
            octType.Add(2, "Transform");
            octType.Add(3, "Illuminances");
            octType.Add(4, "Strips");
            octType.Add(5, "Reflectance");
            octType.Add(6, "ParentSurface");
            octType.Add(7, "ToneMap");

            var toneType = model.Add(typeof(ToneMap), false);
            toneType.Add(1, "ColorHSV");
            toneType.Add(2, "TonePathLength");
            toneType.Add(3, "ToneSlopeStart");

            var ctype = model.Add(typeof(ColorHSV), false);
            ctype.Add(1, "H");
            ctype.Add(2, "S");
            ctype.Add(3, "V");

            // Region.cs
            var regType = model.Add(typeof(Region), false)
                .Add(1, nameof(Region.Label))
                .Add(2, nameof(Region.RevitSpatialElementId))
                .Add(3, nameof(Region.Level))
                .Add(4, nameof(Region.Faces))
                .Add(5, nameof(Region.ShowLabel))
                .AddSubType(100, typeof(EngineRegion))
                .AddSubType(101, typeof(UserRegion));

            // EngineRegion.cs
            var egnType = model.Add(typeof(EngineRegion), false)
                .Add(1, nameof(EngineRegion.Perimeter))
                .Add(2, nameof(EngineRegion.Height))
                .Add(3, nameof(EngineRegion.BasedOnBounds));

            // BoundingBox maps its hasPoints flag by name, and OrientedBoundingBox is its subtype
            // 100. An oriented box is therefore a BoundingBox message with Min, Max and hasPoints
            // plus a nested message holding the centre, three axes and three half-extents.
            var boundingBoxType = model.Add(typeof(BoundingBox), false);
            boundingBoxType.Add(1, nameof(BoundingBox.Min));
            boundingBoxType.Add(2, nameof(BoundingBox.Max));
            boundingBoxType.Add(3, "hasPoints");
            boundingBoxType.AddSubType(100, typeof(OrientedBoundingBox));

            var orientedBoundingBoxType = model.Add(typeof(OrientedBoundingBox), false);
            orientedBoundingBoxType.Add(1, nameof(OrientedBoundingBox.ObbCenter));
            orientedBoundingBoxType.Add(2, nameof(OrientedBoundingBox.AxisU));
            orientedBoundingBoxType.Add(3, nameof(OrientedBoundingBox.AxisV));
            orientedBoundingBoxType.Add(4, nameof(OrientedBoundingBox.AxisW));
            orientedBoundingBoxType.Add(5, nameof(OrientedBoundingBox.HalfU));
            orientedBoundingBoxType.Add(6, nameof(OrientedBoundingBox.HalfV));
            orientedBoundingBoxType.Add(7, nameof(OrientedBoundingBox.HalfW));

            model.Add(typeof(ProjectExtents), false)
                .Add(1, nameof(ProjectExtents.Extents));

            // UserRegion.cs
            var uegType = model.Add(typeof(UserRegion), false)
                .Add(1, nameof(UserRegion.Perimeter))
                .Add(2, "_height");

            // PlanerPolygon.cs
            var ppolygonType = model.Add(typeof(PlanerPolygon), false)
                .Add(1, nameof(PlanerPolygon.Vertices))
                .Add(2, nameof(PlanerPolygon.Transform))
                .Add(3, nameof(PlanerPolygon.Color))
                .Add(4, nameof(PlanerPolygon.Basepoint))
                .AddSubType(100, typeof(CalcGrid));

            // CalcGrid.cs
            var gridType = model.Add(typeof(CalcGrid), false);
            // CalcGrid mixes nameof for some members with string names such as columnSpacing,
            // rowSpacing and _state for others. All 25 tags form one message nested in
            // PlanerPolygon field 100, which in turn sits in BaseDrawingEntity field 107.
            gridType.Add(1, nameof(CalcGrid.HostGuid));
            gridType.Add(2, nameof(CalcGrid.LevelGuid));
            gridType.Add(3, "columnSpacing");
            gridType.Add(4, "rowSpacing");
            gridType.Add(5, nameof(CalcGrid.Label));
            gridType.Add(6, nameof(CalcGrid.Detail));
            gridType.Add(7, nameof(CalcGrid.ParentRegionId));
            gridType.Add(8, "_state");
            gridType.Add(9, nameof(CalcGrid.CalcPoints));
            gridType.Add(10, nameof(CalcGrid.TextSize));
            gridType.Add(11, "displayPrecision");
            gridType.Add(12, nameof(CalcGrid.ShowPoints));
            gridType.Add(13, nameof(CalcGrid.ShowValues));
            gridType.Add(14, nameof(CalcGrid.ShowHeatmap));
            gridType.Add(15, nameof(CalcGrid.ShowSummary));
            gridType.Add(16, "_displayedValues");
            gridType.Add(17, "gridOrientationDegrees");
            gridType.Add(18, "gridCenter");
            gridType.Add(19, "summaryOffset");
            gridType.Add(20, nameof(CalcGrid.MaskingBoundaries));
            gridType.Add(21, "displayedScene");
            gridType.Add(22, "criteria");
            gridType.Add(23, nameof(CalcGrid.Results));
            gridType.Add(24, "lowerLimit");
            gridType.Add(25, "upperLimit");

            // Fully qualified to pick the calculation Point rather than the drawing-entity Point
            // registered earlier; the two have unrelated tag sets.
            var pointCalcType = model.Add(typeof(DomainData.Calc.Point), false);
            pointCalcType.Add(1, "Location");
            pointCalcType.Add(2, "Value");
            pointCalcType.Add(3, "Included");

            var criteriaType = model.Add(typeof(Criteria), false);
            criteriaType.Add(1, "Average");
            criteriaType.Add(2, "Minimum");
            criteriaType.Add(3, "Maximum");
            criteriaType.Add(4, "AveMinRatio");
            criteriaType.Add(5, "MaxMinRatio");
            criteriaType.Add(6, "AverageEnabled");
            criteriaType.Add(7, "MinimumEnabled");
            criteriaType.Add(8, "MaximumEnabled");
            criteriaType.Add(9, "AveMinRatioEnabled");
            criteriaType.Add(10, "MaxMinRatioEnabled");

            var limitType = model.Add(typeof(CalcLimit), false);
            limitType.Add(1, "Mode");
            limitType.Add(2, "CustomValue");
            limitType.Add(3, "Color");

            // Result.cs
            var resType = model.Add(typeof(Result), false);
            // The lowercase names average, minimum and maximum are looked up by exactly those
            // spellings, while AveMinRatio and MaxMinRatio are capitalised, like the Criteria tags
            // above.
            resType.Add(1, "HasValues");
            resType.Add(2, "ParentGrid");
            resType.Add(3, "Scene");
            resType.Add(4, "Target");
            resType.Add(5, "ValueKind");
            resType.Add(6, "State");
            resType.Add(7, "Format");
            resType.Add(8, "average");
            resType.Add(9, "minimum");
            resType.Add(10, "maximum");
            resType.Add(11, "AveMinRatio");
            resType.Add(12, "MaxMinRatio");

            model.Add(typeof(Mask), false)
                .Add(1, nameof(Mask.Vertices));

            // Arrangement.cs
            var arrType = model.Add(typeof(Arrangement), false)
                .Add(2, nameof(Arrangement.Source))
                .Add(3, nameof(Arrangement.Settings))
                .Add(4, nameof(Arrangement.Perimeter))
                .Add(5, nameof(Arrangement.StrategyTypeName))
                .Add(6, nameof(Arrangement.LayoutWarnings))
                .Add(7, "_instances");

            // View.cs
            var viewType = model.Add(typeof(View), false)
                .Add(1, nameof(View.Label))
                .Add(2, nameof(View.GroupName))
                .Add(3, nameof(View.RevitId))
                .Add(4, nameof(View.VisibleElementIds))
                .Add(5, nameof(View.ViewDisplayState));

            // Display/DisplayState.cs
            var displayStateType = model.Add(typeof(DisplayState), false);
            // DisplayState uses tags 1 to 21 in a row, all via nameof, so the next free tag is 22.
            displayStateType.Add(1, nameof(DisplayState.WorkplaneNormal));
            displayStateType.Add(2, nameof(DisplayState.WorkplanePoint));
            displayStateType.Add(3, nameof(DisplayState.Mode));
            displayStateType.Add(4, nameof(DisplayState.RenderStyle));
            displayStateType.Add(5, nameof(DisplayState.CameraPosition));
            displayStateType.Add(6, nameof(DisplayState.CameraDirection));
            displayStateType.Add(7, nameof(DisplayState.CameraUp));
            displayStateType.Add(8, nameof(DisplayState.CameraAction));
            displayStateType.Add(9, nameof(DisplayState.PresetView));
            displayStateType.Add(10, nameof(DisplayState.WindowStart));
            displayStateType.Add(11, nameof(DisplayState.WindowEnd));
            displayStateType.Add(12, nameof(DisplayState.ViewBounds));
            displayStateType.Add(13, nameof(DisplayState.ClippingBounds));
            displayStateType.Add(14, nameof(DisplayState.ShowEdges));
            displayStateType.Add(15, nameof(DisplayState.ShowPhantomEdges));
            displayStateType.Add(16, nameof(DisplayState.SelectedLevel));
            displayStateType.Add(17, nameof(DisplayState.Dollhouse));
            displayStateType.Add(18, nameof(DisplayState.IsPerspective));
            displayStateType.Add(19, nameof(DisplayState.IsRCP));
            displayStateType.Add(20, nameof(DisplayState.IsPlan));
            displayStateType.Add(21, nameof(DisplayState.HiddenCategoryIds));

            // Settings.cs
            var setType = model.Add(typeof(Settings), false);
            // Settings carries 38 tags, all via nameof, so renaming a member breaks the build here
            // rather than failing when the model is built.
            setType.Add(1, nameof(Settings.Pt1));
            setType.Add(2, nameof(Settings.Pt2));
            setType.Add(3, nameof(Settings.Pt3));
            setType.Add(4, nameof(Settings.LevelId));
            setType.Add(5, nameof(Settings.MountingHeight));
            setType.Add(6, nameof(Settings.RectangularLayout));
            setType.Add(7, nameof(Settings.QuantityRow));
            setType.Add(8, nameof(Settings.QuantityColumn));
            setType.Add(9, nameof(Settings.Positioning));
            setType.Add(10, nameof(Settings.SpacingRow));
            setType.Add(11, nameof(Settings.SpacingColumn));
            setType.Add(12, nameof(Settings.ProductDefinitionId));
            setType.Add(13, nameof(Settings.ShowProductTags));
            setType.Add(14, nameof(Settings.ShowWebs));
            setType.Add(15, nameof(Settings.SuspensionLength));
            setType.Add(16, nameof(Settings.RoomId));
            setType.Add(17, nameof(Settings.AverageIlluminance));
            setType.Add(18, nameof(Settings.LightingPowerDensity));
            setType.Add(19, nameof(Settings.DesignQuantity));
            setType.Add(20, nameof(Settings.WorkplaneHeight));
            setType.Add(21, nameof(Settings.Orientation));
            setType.Add(22, nameof(Settings.Tilt));
            setType.Add(23, nameof(Settings.Roll));
            setType.Add(24, nameof(Settings.GridX));
            setType.Add(25, nameof(Settings.GridY));
            setType.Add(26, nameof(Settings.GridIntersection));
            setType.Add(27, nameof(Settings.CeilingGrid));
            setType.Add(28, nameof(Settings.OutsideSpacingX));
            setType.Add(29, nameof(Settings.OutsideSpacingY));
            setType.Add(30, nameof(Settings.PreviousStrategyType));
            setType.Add(31, nameof(Settings.PathPoints));
            setType.Add(32, nameof(Settings.CenterAlongPath));
            setType.Add(33, nameof(Settings.OrientToPath));
            setType.Add(34, nameof(Settings.ArcStart));
            setType.Add(35, nameof(Settings.ArcEnd));
            setType.Add(36, nameof(Settings.ArcTangentPt));
            setType.Add(37, nameof(Settings.CircleCenter));
            setType.Add(38, nameof(Settings.CircleEdgePt));
        }

        // Returned whether or not the guard ran, so a repeated call gives back the same model
        // unchanged.
        return model;
    }
}
