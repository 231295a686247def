/*
 * Keeps a planar polygon's lattice of calculation points in the polygon's own 2D frame, with a
 * float value per point per scene and a calculation state per scene. GenerateCalcPointsAdvanced
 * lays points out from GridCenter in all four directions, turns them by GridOrientationDegrees and
 * keeps those inside an inward offset of the boundary. Masks then clear Included on points.
 * Changing spacing, angle, centre or boundary rebuilds the points, drops Results and sets every
 * known scene to NotCalculated. World positions come from TransformVertex with Basepoint and
 * Orientation. DisplayedScene, set through SetActiveScene, picks which scene's values and state
 * the reading members and Results use.
 */
using DeepCopy;
using DomainData.Calc;
using DomainData.Entity;
using DomainData.GeometryMath;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using static DomainData.Calc.Point;

namespace DomainData.DrawingEntity;

[DisplayName("Calc Grid")]
public class CalcGrid : PlanerPolygon, IHostInsert, ICalcArea
{
    [DisplayName("Points")]
    [Category("Display")]
    public bool ShowPoints { get; set; } = true;
    [DisplayName("Values")]
    [Category("Display")]
    public bool ShowValues { get; set; } = true;
    /// <summary>
    /// Mask vertices are kept in the grid's local 2D frame, already clipped to the boundary by
    /// AddMaskingBoundary.
    /// </summary>
    public List<Mask> MaskingBoundaries { get; private set; } = new List<Mask>();

    /// <summary>
    /// Field initializers run before this body, so both spacings are 2.0 here. The points come from
    /// the bounding-box scan in the static GenerateCalcPoints, not from GenerateCalcPointsAdvanced,
    /// until something calls the public GenerateCalcPoints.
    /// </summary>
    public CalcGrid(XY[] vertices, Guid drawingId) : base(vertices, drawingId)
    {
        this.CalcPoints = GenerateCalcPoints(this);
        Color = Color.FromArgb(25, 135, 84);
    }

    /// <summary>
    /// Leaves CalcPoints as an empty array instead of running a generator, so a grid built this way
    /// has no points until a regeneration.
    /// </summary>
    private CalcGrid() : base(Array.Empty<XY>(), Guid.Empty)
    {
        this.CalcPoints = Array.Empty<Calc.Point>();
    }


    /// <summary>
    /// Filled in by whichever generator ran last, and read back through RowCount and ColumnCount.
    /// </summary>
    private int rows;
    private int columns;

    private double columnSpacing = 2.0;
    private double rowSpacing = 2.0;

    private double gridOrientationDegrees;
    private XY gridCenter;

    private double textSize = 0.5;
    private int displayPrecision = 1;

    private XY summaryOffset;

    /// <summary>
    /// The setter keeps at most the first 200 characters. Assigning null throws
    /// NullReferenceException from value.Length.
    /// </summary>
    [Display(Order = 1)]
    public string Label
    {
        get => _label;
        set
        {
            if (value.Length > 200)
                _label = value.Substring(0, 200);
            else
                _label = value;
        }
    }
    private string _label = "Grid";


    /// <summary>
    /// Truncated to 200 characters in the same way as Label.
    /// </summary>
    public string Detail
    {
        get => _detail;
        set
        {
            if (value.Length > 200)
                _detail = value.Substring(0, 200);
            else
                _detail = value;
        }
    }
    private string _detail = string.Empty;

    [Browsable(false)]
    [DisplayName("Region")]
    [Category("DEBUG")]
    public Guid ParentRegionId { get; set; }
    [Category("DEBUG")]
    public Guid HostGuid { get; set; }
    [Category("DEBUG")]
    public Guid LevelGuid { get; set; }
    /// <summary>
    /// Keyed by scene id. A Guid.Empty key holds state recorded while no scene was displayed, and
    /// SetActiveScene moves it onto the first scene it activates.
    /// </summary>
    private readonly Dictionary<Guid, CalculationState> _state = new Dictionary<Guid, CalculationState>();
    [Browsable(false)]
    public CalculationState State
    {
        // A scene with no entry reads as NotCalculated.
        get => _state.ContainsKey(DisplayedScene)
            ? _state[DisplayedScene]
            : CalculationState.NotCalculated;

        set
        {
            // The old Results gets the new state first. Calculated then replaces Results with a
            // fresh one and NotCalculated drops it. Any other state keeps the same Results object
            // with only its State changed.
            _state[DisplayedScene] = value;
            if (Results != null)
                Results.State = value;

            if (value == CalculationState.Calculated)
            {
                Results = new Result(this);
            }

            else if (value == CalculationState.NotCalculated)
            {
                Results = null;
            }
        }
    }
    /// <summary>
    /// Written by SetCalcPointValues. A scene that was never given values reads as NotSet.
    /// </summary>
    private readonly Dictionary<Guid, Calc.Point.CalcValueType> _displayedValues = new Dictionary<Guid, CalcValueType>();

    [DisplayName("Value Kind")]
    [Category("DEBUG")]
    public Calc.Point.CalcValueType DisplayedValues => _displayedValues.ContainsKey(DisplayedScene)
            ? _displayedValues[DisplayedScene]
            : CalcValueType.NotSet;

    [Browsable(false)]
    public Guid DisplayedScene
    {
        get => displayedScene;
        private set
        {
            // Results are dropped for a scene that is not calculated, and otherwise rebuilt for
            // the new scene, but only if some were already shown.
            displayedScene = value;
            if (State == CalculationState.NotCalculated)
                Results = null;
            else if (Results != null)
                Results = new Result(this);
        }
    }
    private Guid displayedScene;

    public Calc.Point[] CalcPoints { get; private set; }

    [DisplayName("Text Size")]
    [Description("Length")]
    public double TextSize
    {
        get => textSize;
        // Zero or negative sizes are ignored, and the old size stays.
        set
        {
            if (value > 0)
                textSize = value;
        }
    }

    [Browsable(false)]
    public int DisplayPrecision
    {
        get => displayPrecision;
        set
        {
            // Negative values are ignored. Larger values are clamped, so 5 becomes 3, which
            // matches the four Precision members. Results are rebuilt only if some exist, so they
            // pick up the new rounding.
            if (value >= 0)
            {
                displayPrecision = System.Math.Min(3, value);
                if (Results != null)
                    Results = new Result(this);
            }
        }
    }

    /// <summary>
    /// Each member's ordinal, 0 to 3, equals the number of decimals DisplayPrecision stores, which
    /// is what GridPrecision's casts rely on.
    /// </summary>
    public enum Precision
    {
        [Description("0")]
        Zero,
        [Description("0.0")]
        Tenths,
        [Description("0.00")]
        Hundredths,
        [Description("0.000")]
        Thousandths
    }

    [DisplayName("Decimal")]
    public Precision GridPrecision
    {
        get => (Precision)System.Math.Min(3, displayPrecision);
        set => DisplayPrecision = (int)value;
    }

    [DisplayName("Heatmap")]
    [Category("Display")]
    public bool ShowHeatmap { get; set; }

    [DisplayName("Summary")]
    [Category("Display")]
    public bool ShowSummary { get; set; }
    /// <summary>
    /// This hides the base property, so setting it through a CalcGrid reference marks the displayed
    /// scene NotCalculated and drops Results. Setting it through a base-type reference does
    /// neither.
    /// </summary>
    public new XYZ Basepoint
    {
        get => base.Basepoint;
        set
        {
            base.Basepoint = value;
            State = CalculationState.NotCalculated;
        }
    }


    [DisplayName("Angle")]
    [Category("Grid Basis")]
    [Description("Degree")]
    public double GridOrientationDegrees
    {
        get { return gridOrientationDegrees; }
        set
        {
            gridOrientationDegrees = value;
            // Regenerating also wipes all point values and resets every scene's state.
            GenerateCalcPoints();
        }
    }

    [DisplayName("Center")]
    [Category("Grid Basis")]
    public XY GridCenter
    {
        get => gridCenter;
        set
        {
            // A centre outside the boundary, in local coordinates, is ignored without error.
            if (TwoD.IsPointInPolygon(Vertices, value))
            {
                gridCenter = value;
                GenerateCalcPoints();
            }
        }
    }
    public override void FlipNormal()
    {
        base.FlipNormal();
        State = CalculationState.NotCalculated;
    }

    [DisplayName("Tag Shift")]
    [Category("DEBUG")]
    public XY SummaryOffset
    {
        get => summaryOffset;
        set
        {
            // An offset outside the boundary is ignored, as with GridCenter.
            if (TwoD.IsPointInPolygon(Vertices, value))
                summaryOffset = value;
        }
    }

    [DisplayName("Columns")]
    [Category("Point Spacing")]
    [Description("Length")]
    public double ColumnSpacing
    {
        get
        {
            return columnSpacing;
        }
        set
        {
            // Non-positive spacing is refused. The generator loops step by this value, so zero
            // would never advance them.
            if (value > 0.0)
            {
                columnSpacing = value;
                GenerateCalcPoints();
            }
        }
    }
    [DisplayName("Rows")]
    [Category("Point Spacing")]
    [Description("Length")]
    public double RowSpacing
    {
        get
        {
            return rowSpacing;
        }
        set
        {
            if (value > 0.0)
            {
                rowSpacing = value;
                GenerateCalcPoints();
            }
        }
    }

    internal IReadOnlyList<Calc.Point> GetCalcPoints()
    {
        // Only the list is read-only. Calc.Point is a class, since its Included is set through
        // foreach variables elsewhere, so callers can still change each point.
        return ((IList<Calc.Point>)CalcPoints).AsReadOnly();
    }


    public XYZ[] GetCalcPointLocations()
    {
        List<XYZ> calcPoints = new List<XYZ>(CalcPoints.Length);
        foreach (var point in CalcPoints)
        {
            // Excluded points are skipped, so positions in this array don't match indexes into
            // CalcPoints.
            if (point.Included)
                calcPoints.Add(TransformVertex(point.Location, this.Basepoint, Orientation));
        }

        return calcPoints.ToArray();
    }

    public PointValue[] GetCalcPointsLocationWithValue()
    {
        List<PointValue> points = new List<PointValue>(CalcPoints.Length);
        foreach (var point in CalcPoints)
        {
            if (point.Included)
                points.Add(new PointValue
                {
                    Location = TransformVertex(point.Location, this.Basepoint, Orientation),
                    Value = point.GetValue(DisplayedScene)
                });
        }

        return points.ToArray();
    }

    /// <summary>
    /// Unlike the getters below, this has no range check, so a bad index throws the array's
    /// IndexOutOfRangeException. All these index methods count excluded points too.
    /// </summary>
    public XYZ GetCalcPointLocationAtIndex(int index)
    {
        return TransformVertex(CalcPoints[index].Location, this.Basepoint, Orientation);
    }

    public XY GetCalcPointLocationXYAtIndex(int index)
    {
        if (index < 0 || index >= CalcPoints.Length)
            throw new ArgumentOutOfRangeException(nameof(CalcPoints));

        return CalcPoints[index].Location;
    }

    public bool GetCalcPointIncludedAtIndex(int index)
    {
        if (index < 0 || index >= CalcPoints.Length)
            throw new ArgumentOutOfRangeException(nameof(CalcPoints));

        return CalcPoints[index].Included;
    }

    public float GetCalcPointValueAtIndex(int index, Guid? scene = null)
    {
        if (index < 0 || index >= CalcPoints.Length)
            throw new ArgumentOutOfRangeException(nameof(CalcPoints));

        // A null scene means the displayed scene.
        var guid = scene ?? DisplayedScene;
        return CalcPoints[index].GetValue(guid);
    }

    public (XYZ[] points, float[] values) GetSortedValues()
    {
        List<XYZ> points = new List<XYZ>();
        List<float> values = new List<float>();
        // Sorting uses local coordinates, not the turned grid axes. For example (1,0) comes before
        // (0,2), because Y is compared first.
        foreach (var point in CalcPoints.Where(pt => pt.Included).OrderBy(pt => pt.Location.Y).ThenBy(pt => pt.Location.X))
        {
            points.Add(TransformVertex(point.Location, this.Basepoint, Orientation));
            values.Add(point.GetValue(DisplayedScene));
        }
        return (points.ToArray(), values.ToArray());
    }

    public (XYZ origin, XYZ xDirection, XYZ yDirection) GetGridPlane()
    {
        // The local unit axes are turned by the grid angle, then mapped to world directions. The
        // origin returned is Basepoint, not GridCenter.
        var x = TwoD.RotatePointAroundOrigin(this.GridOrientationDegrees, new XY(1, 0));
        var y = TwoD.RotatePointAroundOrigin(this.GridOrientationDegrees, new XY(0, 1));

        return (
            Basepoint,
            xDirection: TransformDirection(x, Orientation),
            yDirection: TransformDirection(y, Orientation)
            );
    }



    public void GenerateCalcPoints()
    {
        // The new point objects carry none of the earlier mask exclusions, so masks must be
        // applied again last. Values stored on the old points are lost.
        CalcPoints = GenerateCalcPointsAdvanced(this);
        Results = null;
        // Only scenes already in the state map are reset. Unknown scenes read as NotCalculated
        // anyway.
        SetAllScenesState(CalculationState.NotCalculated);
        MaskCalcPoints();
    }

    public void UpdateBoundary(XYZ[] vertices3D)
    {
        var verticies = vertices3D;
        // A boundary closed by repeating its first vertex, within 0.00001, loses that copy before
        // conversion to local coordinates.
        if (verticies.Length > 1 && verticies[^1].IsAlmostEqualTo(verticies[0], 0.00001))
        {
            // remove the last point as it is the same as the first
            verticies = verticies[0..^1];
        }

        var v = verticies.Select(v => TransformInto(v, this.Basepoint, Orientation)).ToArray();
        this.UpdateVertices(v);

        // The field is set directly, bypassing the GridCenter setter, so points are generated only
        // once, by the call below. The fallback is the average of the first three new vertices.
        if (!TwoD.IsPointInPolygon(v, this.gridCenter))
        {
            this.gridCenter = TwoD.Average(v.Take(3).ToArray());
        }

        this.GenerateCalcPoints();
    }

    private void MaskCalcPoints()
    {
        foreach (var mask in MaskingBoundaries)
            MaskCalcPoints(mask);
    }

    /// <summary>
    /// This only ever clears Included. Points are made included again only by RemoveMaskAt.
    /// </summary>
    private void MaskCalcPoints(Mask mask)
    {
        foreach (var point in CalcPoints)
        {
            if (TwoD.IsPointInPolygon(mask.Vertices, point.Location))
            {
                point.Included = false;
            }
        }
    }

    public XYZ GridCenterWorld()
    {
        return TransformVertex(new XY(GridCenter.X, GridCenter.Y), Basepoint, Orientation);
    }
    public XYZ SummaryLocationWorld()
    {
        return TransformVertex(new XY(SummaryOffset.X, SummaryOffset.Y), Basepoint, Orientation);
    }

    public List<XYZ[]> GridMasksWorld()
    {
        var masks = new List<XYZ[]>();
        foreach (var m in MaskingBoundaries)
        {
            // Masks are stored in local 2D, so each one is mapped through the same transform as
            // the points.
            masks.Add(m.Vertices.Select(x => TransformVertex(x, Basepoint, Orientation)).ToArray());
        }

        return masks;
    }

    public void AddMaskingBoundary(XYZ[] vertices)
    {
        if (vertices.Length < 3)
            throw new ArgumentOutOfRangeException(nameof(vertices));
        if (!ThreeD.ArePointsCoplanar(vertices))
            throw new ArgumentException("Verticies are not coplanar");
        if (ThreeD.IsSelfCrossing(vertices))
            throw new ArgumentException("Boundary is self intersecting");

        // After validation in 3D, the vertices are brought into the grid's local frame and handled
        // by the 2D overload.
        var v = vertices.Select(v => TransformInto(v, this.Basepoint, Orientation)).ToArray();
        AddMaskingBoundary(v);
    }

    public void AddMaskingBoundary(XY[] vertices)
    {
        if (vertices.Length < 3)
            throw new ArgumentOutOfRangeException(nameof(vertices));

        // The mask is cut to the grid boundary first. Fewer than three vertices left means the two
        // don't overlap, and nothing is added.
        var mask = TwoD.ClipPolygon(vertices, Vertices);
        if (mask.Length < 3)
            throw new ArgumentException("Mask boundary does not intersect the calc grid");

        var m = new Mask(mask);
        MaskingBoundaries.Add(m);
        // Only the new mask is applied. Earlier exclusions stay as they were.
        MaskCalcPoints(m);
    }

    public void RemoveMaskAt(int index)
    {
        if (index < 0 || index >= MaskingBoundaries.Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        MaskingBoundaries.RemoveAt(index);

        // remove all the masks.
        foreach (var point in CalcPoints)
        {
            point.Included = true;
        }
        // reapply the left over masks.
        MaskCalcPoints();
    }

    /// <summary>
    /// Two lengths are accepted. With 100 points of which 80 are included, 100 values fill every
    /// point in order, and 80 values fill only the included points in array order, skipping
    /// excluded ones. With no exclusions both counts are equal and the first branch runs. The value
    /// type is recorded before the length check, so it changes even when the call throws.
    /// </summary>
    public void SetCalcPointValues(float[] values, Guid? sceneId = null, CalcValueType valueType = CalcValueType.TotalIlluminance)
    {
        var guid = sceneId ?? DisplayedScene;
        _displayedValues[guid] = valueType;
        if (CalcPoints.Length == values.Length)
        {
            for (int i = 0; i < CalcPoints.Length; i++)
            {
                CalcPoints[i].SetValue(guid, values[i]);
            }
            SetSceneState(CalculationState.Calculated);
            return;
        }

        if (CalcPoints.Count(pt => pt.Included) == values.Length)
        {
            var j = 0;
            for (int i = 0; i < CalcPoints.Length; i++)
            {
                if (CalcPoints[i].Included)
                    CalcPoints[i].SetValue(guid, values[j++]);
            }
            SetSceneState(CalculationState.Calculated);
            return;
        }

        // When the length matches neither count, the scene is marked NotCalculated before the
        // throw. For the displayed scene, results are then cleared rather than left showing old
        // values.
        SetSceneState(CalculationState.NotCalculated);
        throw new ArgumentException("Values.Length must be the same as included or total grid calc points");

        // The displayed scene's state goes through State, so its results follow it; another
        // scene's state is only recorded.
        void SetSceneState(CalculationState state)
        {
            if (guid == DisplayedScene)
                State = state;
            else
                _state[guid] = state;
        }
    }

    /// <summary>
    /// A point is matched when its world location compares equal with == to a given location.
    /// Locations built by this grid's own transform, such as those from GetCalcPointLocations, are
    /// the natural input. Each given location is compared with every point.
    /// </summary>
    public void SetCalcPointState(XYZ[] values, bool included)
    {
        foreach (var v in values)
        {
            foreach (var p in CalcPoints)
            {
                if (TransformVertex(p.Location, this.Basepoint, Orientation) == v)
                    p.Included = included;
            }
        }


        // Results is rebuilt unconditionally, whatever the displayed scene's state.
        Results = new Result(this);
    }

    /// <summary>
    /// Only NotCalculated and Calculated make the State setter and SetAllScenesState drop or
    /// rebuild Results. All other states just change Results.State.
    /// </summary>
    public enum CalculationState
    {
        NotCalculated,
        Calculated,
        Stale,
        StaleClean,
        StaleDirty,
        NeedRendering,
        Incomplete,
        Updating,
        Unsupported,
        // Names other parts use for the same states.
        None = NotCalculated,
        Unset = NotCalculated,
        Solved = Calculated,
        Success = Calculated,
    }


    internal int RowCount => rows;
    internal int ColumnCount => columns;

    /// <summary>
    /// Scans the bounding box of the boundary, with Offset centring the lattice on each axis. Rows
    /// are counted only during the first x step. Columns count every x step, including steps where
    /// no point falls inside.
    /// </summary>
    private static Calc.Point[] GenerateCalcPoints(CalcGrid grid)
    {
        double polyMinX = grid.Vertices.Select(x => x.X).Min();
        double polyMinY = grid.Vertices.Select(x => x.Y).Min();
        double polyMaxX = grid.Vertices.Select(x => x.X).Max();
        double polyMaxY = grid.Vertices.Select(x => x.Y).Max();

        double offsetX = Offset(polyMaxX - polyMinX, grid.ColumnSpacing);
        double offsetY = Offset(polyMaxY - polyMinY, grid.RowSpacing);

        List<Calc.Point> points = new List<Calc.Point>();
        grid.rows = 0;
        grid.columns = 0;
        for (double x = polyMinX + offsetX; x <= polyMaxX; x += grid.ColumnSpacing)
        {
            for (double y = polyMinY + offsetY; y <= polyMaxY; y += grid.RowSpacing)
            {
                var location = new XY(x, y);
                if (TwoD.IsPointInPolygon(grid.Vertices, location))
                {
                    if (grid.columns == 0)
                        grid.rows++;
                    points.Add(new Calc.Point { Location = location });
                }
            }
            grid.columns++;
        }
        return points.ToArray();
    }

    private static Calc.Point[] GenerateCalcPointsAdvanced(CalcGrid grid)
    {
        // Points are clipped against the boundary offset by minus a quarter of the smaller
        // spacing, which is −0.5 for 2.0 by 2.0. The offset may return several polygons.
        var clipPolygons = GeometryMath.Offset.OffsetPolyline(grid.Vertices, -Math.Min(grid.ColumnSpacing, grid.RowSpacing) / 4);

        // The distance to the farthest vertex limits both loops. It holds at any angle, since
        // every inside point lies within that distance of the centre.
        double maxDist = 0;
        foreach (var item in grid.Vertices)
        {
            var dx = grid.GridCenter.X - item.X;
            var dy = grid.GridCenter.Y - item.Y;
            var d = Math.Sqrt(dx * dx + dy * dy);
            if (d > maxDist)
                maxDist = d;
        }

        List<Calc.Point> points = new List<Calc.Point>();
        grid.rows = 0;
        grid.columns = 0;

        HashSet<double> x_incrments = new HashSet<double>();
        HashSet<double> y_incrments = new HashSet<double>();
        int cm = 0;
        int rw = 0;
        // Each (cm, rw) step adds up to four points, mirrored about GridCenter. Mirrors are made
        // only for nonzero steps, so the centre row and column are not doubled. With centre (0,0)
        // and spacing 2, step cm=1, rw=0 gives (2,0) and (−2,0). The array is ordered by step, not
        // row-major.
        for (double cl = grid.GridCenter.X; cl < maxDist + grid.GridCenter.X; cl += grid.ColumnSpacing)
        {
            rw = 0;
            for (double tr = grid.GridCenter.Y; tr < maxDist + grid.GridCenter.Y; tr += grid.RowSpacing)
            {
                // Grid coordinates are rotated about GridCenter before the inside test, so a
                // nonzero angle turns the lattice around its centre.
                var _pt = TwoD.RotatePointAroundOrigin(grid.GridOrientationDegrees, new XY(cl, tr) - grid.GridCenter) + grid.GridCenter;
                if (PointInsideClipBounds(clipPolygons, _pt))
                {
                    // Distinct loop values are collected so rows and columns can be counted.
                    // Mirrored sides are stored as the negated loop value, and the diagonal mirror
                    // adds to neither set.
                    x_incrments.Add(cl);
                    y_incrments.Add(tr);
                    points.Add(new Calc.Point { Location = _pt });
                }
                if (cm > 0)
                {
                    _pt = TwoD.RotatePointAroundOrigin(grid.GridOrientationDegrees, new XY(grid.GridCenter.X - (cm * grid.columnSpacing), tr) - grid.GridCenter) + grid.GridCenter;
                    if (PointInsideClipBounds(clipPolygons, _pt))
                    {
                        x_incrments.Add(-cl);
                        points.Add(new Calc.Point { Location = _pt });
                    }
                }
                if (rw > 0)
                {
                    _pt = TwoD.RotatePointAroundOrigin(grid.GridOrientationDegrees, new XY(cl, grid.GridCenter.Y - (rw * grid.rowSpacing)) - grid.GridCenter) + grid.GridCenter;
                    if (PointInsideClipBounds(clipPolygons, _pt))
                    {
                        y_incrments.Add(-tr);
                        points.Add(new Calc.Point { Location = _pt });
                    }
                }
                if (cm > 0 && rw > 0)
                {
                    _pt = TwoD.RotatePointAroundOrigin(grid.GridOrientationDegrees, new XY(grid.GridCenter.X - (cm * grid.columnSpacing), grid.GridCenter.Y - (rw * grid.rowSpacing)) - grid.GridCenter) + grid.GridCenter;
                    if (PointInsideClipBounds(clipPolygons, _pt))
                    {
                        points.Add(new Calc.Point { Location = _pt });
                    }
                }
                rw++;
            }
            cm++;
        }

        // RowCount and ColumnCount are the sizes of the two sets, not products of loop counts.
        grid.rows = y_incrments.Count;
        grid.columns = x_incrments.Count;
        return points.ToArray();
    }

    private static bool PointInsideClipBounds(List<List<XY>> paths, XY point)
    {
        // An empty offset result leaves every point outside, so the grid gets no points.
        foreach (var polygon in paths)
        {
            if (TwoD.IsPointInPolygon(polygon.ToArray(), point))
            {
                return true;
            }
        }
        return false;
    }

    private static double Offset(double width, double spacing)
    {
        // https://stackoverflow.com/questions/7446126/opengl-2d-texture-mapping-with-repeat
        // https://www.tutorialspoint.com/computer_graphics/2d_transformation.htm
        // modf

        const double REASAONABLE_SPACING = 0.001; // grid points too close together are visually stacked

        // For width 10 and spacing 2, the remainder is 0, so the first point sits at 1: points at
        // 1, 3, 5, 7, 9. For width 9, the remainder is 1, which is at most half a spacing, so one
        // step is added back: 9 − 6 = 3, offset 1.5, points at 1.5 to 7.5, with 1.5 left at each
        // end. For width 5.5, the remainder is 1.5, so the offset is 0.75.
        double d = width / spacing;
        double f = width - ((int)d * spacing);
        if (f < REASAONABLE_SPACING) // negligible space between start and end
            return spacing / 2.0;
        else if ((f <= spacing / 2.0) && ((int)d > 1)) // less than one point spacing between start and end
            f = width - (((int)d - 1) * spacing); // put grid at halfway between iteration - 1 and iteration
        return f / 2.0;
    }


    [DisplayName("Criteria")]
    [Category("Target")]
    [Description("Illuminance")]
    public Criteria Criteria
    {
        get
        {
            return criteria;
        }
        set
        {
            criteria = value;
            // Results are rebuilt only when they exist, so they use the new criteria.
            if (Results != null)
                Results = new Result(this);
        }
    }
    private Criteria criteria;

    [Category("Results")]
    public Result? Results { get; private set; }


    /// <summary>
    /// The lower limit of the grid in an associated table
    /// </summary>
    public CalcLimit? LowerLimit
    {
        get => lowerLimit;
        set
        {
            lowerLimit = value;
        }
    }
    private CalcLimit? lowerLimit;

    /// <summary>
    /// The upper limit of the grid in an associated table
    /// </summary>
    public CalcLimit? UpperLimit
    {
        get => upperLimit;
        set
        {
            upperLimit = value;
        }
    }
    private CalcLimit? upperLimit;


    /// <summary>
    /// The object initializer runs after the constructor, so the points come from the bounding-box
    /// scan. Assigning the angle field directly does not regenerate them. Setting Basepoint here
    /// also marks the displayed scene NotCalculated.
    /// </summary>
    public static CalcGrid CreateCalcGrid(IList<XY> verticesXY, XYZ basepoint, OrientationMatrix orientation, double gridOrientationDegree, Guid drawingId)
    {
        if (verticesXY.Count < 3)
            throw new ArgumentOutOfRangeException(nameof(verticesXY));

        return new CalcGrid(verticesXY.ToArray(), drawingId)
        {
            Basepoint = basepoint,
            Orientation = orientation,
            gridOrientationDegrees = gridOrientationDegree
        };
    }

    public static CalcGrid CreateCalcGrid(IList<XYZ> vertices, Guid drawingId)
    {
        if (vertices.Count < 3)
            throw new ArgumentOutOfRangeException(nameof(vertices));
        if (!ThreeD.ArePointsCoplanar(vertices))
            throw new ArgumentException("Verticies are not coplanar");
        if (ThreeD.IsSelfCrossing(vertices))
            throw new ArgumentException("Boundary is self intersecting");

        // The local X axis runs along the first edge, and local Y is normal × X. The angle from
        // world X is in radians and is negated when the edge points toward +Y. For an edge along
        // +Y this gives −π/2, stored as −90 degrees.
        var plane = new Polygon(vertices);
        var d = XYZ.Normalize(vertices[1] - vertices[0]);
        var t = XYZ.Normalize(XYZ.CrossProduct(plane.Normal, d));
        var a = ThreeD.AngleBetweenVectors(d, new XYZ(1, 0, 0));

        if (d.Y > 0)
            a = -a;


        var centroid = ThreeD.FindWeightedCentroid(vertices.ToList());
        var projectedVertices = TwoD.ProjectPolygonOntoPlane(vertices, centroid, plane.Normal);

        var projectedPoint = TwoD.ProjectPointOntoPlane(centroid, vertices, centroid, plane.Normal);
        var isPointInside = TwoD.IsPointInPolygon(projectedVertices.ToArray(), projectedPoint);
        var baseCenter = centroid;
        // When the centroid's projection falls outside the projected outline, the centre of the
        // first three vertices becomes the base point, and the outline is projected again around
        // it.
        if (!isPointInside)
        {
            baseCenter = Polygon.PolygonalCenter(vertices.Take(3).ToArray());
            projectedVertices = TwoD.ProjectPolygonOntoPlane(vertices, baseCenter, plane.Normal);
        }
        var grid = new CalcGrid(projectedVertices.ToArray(), drawingId)
        {
            Basepoint = baseCenter,
            Orientation = new OrientationMatrix(d, t, plane.Normal),
            gridOrientationDegrees = a / (Math.PI / 180.0)
        };
        return grid;
    }

    public override IEntity Duplicate()
    {
        // The copy's label passes through the 200-character limit, so a long label can lose part
        // or all of " (copy)".
        var d = (CalcGrid)base.Duplicate();
        d.Label = d.Label + " (copy)";
        return d;
    }

    public static string GetDetail(XYZ normal, bool offset)
    {
        // The floor or work-plane test needs an exact (0,0,1) normal. Walls allow a tolerance of
        // 0.00001 on Z. An upward but tilted normal, such as (0, 0.1, 0.99), gives an empty
        // string.
        if (normal == new XYZ(0, 0, 1))
        {
            if (!offset)
                return "Floor";

            return "Work plane";
        }
        if (Math.Abs(normal.Z) < 0.00001)
            return "Wall";
        if (normal.Z < 0.0)
            return "Ceiling";
        return string.Empty;
    }

    /// <summary>
    /// Same classification as GetDetail, except that exactly upward is "Horizontal" and other
    /// upward tilts are "Surface".
    /// </summary>
    public static string GetDetailSurface(XYZ normal)
    {
        if (normal == new XYZ(0, 0, 1))
            return "Horizontal";
        if (Math.Abs(normal.Z) < 0.00001)
            return "Wall";
        if (normal.Z < 0.0)
            return "Ceiling";

        return "Surface";
    }

    public override void Move(XYZ displacement)
    {
        base.Move(displacement);
        // A moved grid loses its region link, and the displayed scene must be calculated again.
        ParentRegionId = Guid.Empty;
        State = CalculationState.NotCalculated;
    }

    public void SetActiveScene(Guid sceneId, CalcValueType sceneDisplayValues)
    {
        // A scene seen for the first time starts as NotCalculated, unless a Guid.Empty state
        // exists.
        if (!_state.ContainsKey(sceneId))
            _state[sceneId] = CalculationState.NotCalculated;

        // set global state to all scenes if one was previously set
        if (_state.TryGetValue(Guid.Empty, out var globalState))
        {
            // For example, values set before any scene was active were stored under Guid.Empty.
            // The first scene activated takes over that state, even if it already had its own, and
            // the empty key is removed.
            _state[sceneId] = globalState;
            _state.Remove(Guid.Empty);
        }

        // Done last, so that the DisplayedScene setter drops or rebuilds Results from the state
        // just settled.
        DisplayedScene = sceneId;
    }
    public void SetStaleStatePerScene(Guid sceneId)
    {
        // Unknown scene ids are ignored. When the scene is known, Results.State is set to Stale
        // whenever a Results object exists.
        if (_state.ContainsKey(sceneId))
        {
            _state[sceneId] = CalculationState.Stale;
            if (Results != null)
                Results.State = CalculationState.Stale;
        }
    }

    /// <summary>
    /// Only scenes already in the map change. The default Stale keeps the Results object and just
    /// marks it.
    /// </summary>
    public void SetAllScenesState(CalculationState state = CalculationState.Stale)
    {
        foreach (var s in _state.Keys)
        {
            _state[s] = state;
            if (Results != null)
                Results.State = state;
        }

        if (state == CalculationState.Calculated)
        {
            Results = new Result(this);
        }
        else if (state == CalculationState.NotCalculated)
        {
            Results = null;
        }
    }

    public Dictionary<Guid, CalculationState> GetAllScenesState()
    {
        // This is the live map, not a copy, so changes made by the caller change the grid's state
        // directly.
        return _state;
    }

    public void SetRoundtripScenesState(Dictionary<Guid, CalculationState> sceneStates)
    {
        // Incoming states are merged in. Scenes missing from the argument keep their current
        // state.
        foreach (var s in sceneStates)
        {
            _state[s.Key] = s.Value;
        }

        // update results
        if (_state.TryGetValue(DisplayedScene, out var state))
        {
            if (state == CalculationState.Calculated)
            {
                Results = new Result(this);
            }
            else if (state == CalculationState.NotCalculated)
            {
                Results = null;
            }
        }
    }

    public CalculationState GetSceneState(Guid sceneId)
    {
        if (_state.ContainsKey(sceneId))
            return _state[sceneId];

        return CalculationState.NotCalculated;
    }

    public override IDrawingEntity Mirror(MirrorPlane mirrorPlane)
    {
        // The copy gets the " (copy)" label. Moving it clears its region and marks it
        // NotCalculated. Its local vertices and points stay as they are, and only Basepoint and
        // Orientation are mirrored.
        var copy = (CalcGrid)Duplicate();
        XYZ newBasePoint = mirrorPlane.MirrorPoint(Basepoint);
        var displacement = newBasePoint - Basepoint;
        copy.Move(displacement);
        copy.Orientation = mirrorPlane.MirrorOrientation(Orientation);
        return copy;
    }


}
