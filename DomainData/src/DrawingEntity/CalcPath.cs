/*
 * Places calculation points along one or more paths and keeps a calculation state for each scene
 * alongside the point values. GenerateCalcPoints rebuilds two parallel arrays, the world locations
 * and the Calc.Point records, whenever the paths or the spacing change, and resets every known
 * scene to NotCalculated. The displayed scene chooses which state and which values the properties
 * and getters read. Each state change rebuilds Results when the state becomes Calculated and drops
 * it when the state becomes NotCalculated. Scene states can be read out and restored as a
 * dictionary.
 */
using System.ComponentModel;
using System.Drawing;
using DomainData.Calc;
using static DomainData.Calc.Point;

namespace DomainData.DrawingEntity;

/// <summary>
/// A calculation along lines: calculation points are placed at Spacing along each path, and the
/// values and results are kept per scene as a calc grid keeps them.
/// </summary>
[DisplayName("Calc Path")]
public class CalcPath : BaseDrawingEntity, ICalcArea
{
    /// <summary>
    /// State per scene id. Before any scene is made active, State writes go under Guid.Empty, and
    /// SetActiveScene later moves that entry to the first scene it activates.
    /// </summary>
    private readonly Dictionary<Guid, CalcGrid.CalculationState> _state = new Dictionary<Guid, CalcGrid.CalculationState>();
    private readonly Dictionary<Guid, CalcValueType> _displayedValues = new Dictionary<Guid, CalcValueType>();
    /// <summary>
    /// Kept index for index with CalcPoints, which store only X and Y; the getters below rely on
    /// both arrays having the same length.
    /// </summary>
    private XYZ[] _locations = [];
    private double _spacing = 2;
    private double _textSize = 1;
    private int _displayPrecision = 1;
    private Guid _displayedScene;

    private CalcPath() { }

    public CalcPath(IPath path, Guid drawingId) : base(drawingId)
    {
        Paths.Add(path);
        // Points are placed at the default spacing of 2 as soon as the first path is added.
        GenerateCalcPoints();
    }

    [Browsable(false)]
    public List<IPath> Paths { get; private set; } = [];

    /// <summary>
    /// The distance between calculation points along the paths. Values of zero or less are
    /// ignored; a new spacing places the points again.
    /// </summary>
    [Description("Length")]
    public double Spacing
    {
        get => _spacing;
        set
        {
            // A zero or negative spacing is ignored, leaving the points unchanged.
            if (value <= 0) return;
            _spacing = value;
            GenerateCalcPoints();
        }
    }

    public string Label { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    /// <summary>
    /// Reads as the default XYZ when there are no paths.
    /// </summary>
    [Browsable(false)]
    public XYZ Basepoint => Paths.Count > 0 ? Paths[0].Start : default;

    [Browsable(false)]
    public XYZ Normal => new XYZ(0, 0, 1);

    [Browsable(false)]
    public Calc.Point[] CalcPoints { get; private set; } = [];

    [Browsable(false)]
    public int DisplayPrecision
    {
        get => _displayPrecision;
        set
        {
            if (value < 0) return;
            // Capped at 3, so a value of 5 becomes 3; negative values are ignored above.
            _displayPrecision = Math.Min(3, value);
            if (Results != null)
                Results = new Result(this);
        }
    }

    [Browsable(false)]
    public CalcValueType DisplayedValues => _displayedValues.TryGetValue(DisplayedScene, out var kind) ? kind : CalcValueType.NotSet;

    [Browsable(false)]
    public Guid DisplayedScene
    {
        get => _displayedScene;
        private set
        {
            _displayedScene = value;
            // A scene with no calculation has no results. Otherwise existing results are rebuilt
            // for the new scene, but none are created if there were none.
            if (State == CalcGrid.CalculationState.NotCalculated)
                Results = null;
            else if (Results != null)
                Results = new Result(this);
        }
    }

    [Browsable(false)]
    public CalcGrid.CalculationState State
    {
        get => _state.TryGetValue(DisplayedScene, out var state) ? state : CalcGrid.CalculationState.NotCalculated;
        set
        {
            // Stored under the displayed scene. The current Results is told the new state before
            // it may be replaced, so a Stale state reaches the results still shown.
            _state[DisplayedScene] = value;
            if (Results != null)
                Results.State = value;
            if (value == CalcGrid.CalculationState.Calculated)
                Results = new Result(this);
            else if (value == CalcGrid.CalculationState.NotCalculated)
                Results = null;
        }
    }

    public Color Color { get; set; } = Color.DarkOrange;

    public bool ShowPoints { get; set; } = true;

    public bool ShowValues { get; set; } = true;

    public double TextSize
    {
        get => _textSize;
        set
        {
            if (value > 0)
                _textSize = value;
        }
    }

    [Browsable(false)]
    public Result Results { get; private set; }

    [Browsable(false)]
    public Criteria Criteria { get; set; }

    [Browsable(false)]
    public Guid ParentRegionId { get; set; }

    /// <summary>
    /// Places the points along every path again; earlier values and results are dropped.
    /// </summary>
    public void GenerateCalcPoints()
    {
        _locations = Paths.SelectMany(p => p.GetPointsAlong(Spacing)).ToArray();
        CalcPoints = _locations.Select(l => new Calc.Point { Location = new XY(l.X, l.Y) }).ToArray();
        // Dropping the cached box makes BoundingBox rebuild it from the paths on its next call,
        // which matters after Move.
        _bounds = null;
        // Only scenes already in _state are reset; none exist yet when the constructor calls this.
        SetAllScenesState(CalcGrid.CalculationState.NotCalculated);
    }

    public XYZ[] GetCalcPointLocations()
    {
        var points = new List<XYZ>(CalcPoints.Length);
        for (int i = 0; i < CalcPoints.Length; i++)
        {
            if (CalcPoints[i].Included)
                points.Add(_locations[i]);
        }
        return points.ToArray();
    }

    public PointValue[] GetCalcPointsLocationWithValue()
    {
        var points = new List<PointValue>(CalcPoints.Length);
        for (int i = 0; i < CalcPoints.Length; i++)
        {
            if (CalcPoints[i].Included)
                points.Add(new PointValue { Location = _locations[i], Value = CalcPoints[i].GetValue(DisplayedScene) });
        }
        return points.ToArray();
    }

    public override BoundingBox BoundingBox()
    {
        if (_bounds != null) return _bounds;
        _bounds = new BoundingBox();
        foreach (var path in Paths)
            _bounds.Add(path.BoundingBox());
        return _bounds;
    }

    /// <summary>
    /// Moves the paths; the points are placed again, so the path is no longer calculated.
    /// </summary>
    public override void Move(XYZ displacement)
    {
        foreach (var path in Paths)
            path.Move(displacement);
        ParentRegionId = Guid.Empty;
        GenerateCalcPoints();
    }

    public void SetActiveScene(Guid sceneId, CalcValueType sceneDisplayValues)
    {
        if (!_state.ContainsKey(sceneId))
            _state[sceneId] = CalcGrid.CalculationState.NotCalculated;

        // A state recorded under Guid.Empty before any scene was active overrides the
        // NotCalculated set just above. The Guid.Empty entry is then removed, so it moves only
        // once. Example: setting State = Calculated with no scene active, then calling
        // SetActiveScene(a), leaves scene a Calculated.
        if (_state.TryGetValue(Guid.Empty, out var globalState))
        {
            _state[sceneId] = globalState;
            _state.Remove(Guid.Empty);
        }

        _displayedValues[sceneId] = sceneDisplayValues;
        DisplayedScene = sceneId;
    }

    public void SetStaleStatePerScene(Guid sceneId)
    {
        // Scenes not yet in the dictionary are left out, so they still read NotCalculated.
        if (_state.ContainsKey(sceneId))
        {
            _state[sceneId] = CalcGrid.CalculationState.Stale;
            if (Results != null && sceneId == DisplayedScene)
                Results.State = CalcGrid.CalculationState.Stale;
        }
    }

    public void SetAllScenesState(CalcGrid.CalculationState state = CalcGrid.CalculationState.Stale)
    {
        foreach (var s in _state.Keys.ToList())
            _state[s] = state;
        if (Results != null)
            Results.State = state;

        if (state == CalcGrid.CalculationState.Calculated)
            Results = new Result(this);
        else if (state == CalcGrid.CalculationState.NotCalculated)
            Results = null;
    }

    /// <summary>
    /// The live dictionary is returned, so any change the caller makes alters the scene states
    /// directly.
    /// </summary>
    public Dictionary<Guid, CalcGrid.CalculationState> GetAllScenesState() => _state;

    public void SetRoundtripScenesState(Dictionary<Guid, CalcGrid.CalculationState> sceneStates)
    {
        // Incoming states overwrite matching scenes and add new ones. Only the displayed scene's
        // state decides whether Results is rebuilt or dropped; a Stale state leaves Results as it
        // was.
        foreach (var s in sceneStates)
            _state[s.Key] = s.Value;

        if (_state.TryGetValue(DisplayedScene, out var state))
        {
            if (state == CalcGrid.CalculationState.Calculated)
                Results = new Result(this);
            else if (state == CalcGrid.CalculationState.NotCalculated)
                Results = null;
        }
    }

    public CalcGrid.CalculationState GetSceneState(Guid sceneId) =>
        _state.TryGetValue(sceneId, out var state) ? state : CalcGrid.CalculationState.NotCalculated;
}
