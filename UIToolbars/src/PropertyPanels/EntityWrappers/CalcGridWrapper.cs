/*
 * Presents a CalcGrid for property editing by passing almost every property straight through to
 * the grid. GetEntity returns the grid unchanged and ignores the project data. Normal has no
 * setter here. PropertyContainer flips it by calling FlipNormal when it receives a FlipNormal
 * value. The lower and upper limits fall back to a new CalcLimit with a default colour while the
 * grid has none.
 */
using DomainLogic.DesignCommands.Properties;
using DomainData.Entity;
using DomainData.Project;
using System;
using System.ComponentModel;
using System.Drawing;
using DomainData.DrawingEntity;
using DomainData.Calc;

namespace UIToolbars.PropertyPanels.EntityWrappers;

[DisplayName("Calc Grid")]
internal class CalcGridWrapper : IEntityWrap
{

    private readonly CalcGrid _grid;

    [DisplayName("Boundary")]
    [Category("Actions")]
    public CommandProperty EditGrid { get; } = new CommandProperty() { CommandId = "editgrid", Text = "Boundary", Tooltip = "Edit calc grid boundary", IconKey = "Icon_rectangle" };

    public CalcGridWrapper(CalcGrid grid)
    {
        _grid = grid;
    }

    /// <summary>
    /// No regeneration is done, unlike the arrangement wrapper.
    /// </summary>
    public IEntity GetEntity(DomainData.Project.IProjectData data)
    {
        return _grid;
    }

    public string Label
    {
        get => _grid.Label;
        set => _grid.Label = value;
    }

    public string Detail
    {
        get => _grid.Detail;
        set => _grid.Detail = value;
    }

    [DisplayName("Text Size")]
    [Category("Style")]
    [Description("Length")]
    public double TextSize
    {
        get => _grid.TextSize;
        set => _grid.TextSize = value;
    }

    [DisplayName("Decimal")]
    [Category("Style")]
    public CalcGrid.Precision GridPrecision
    {
        get => _grid.GridPrecision;
        set => _grid.GridPrecision = value;
    }

    /// <summary>
    /// Basepoint and GridCenter are the XYZ and XY properties that PropertyContainer edits one
    /// coordinate at a time.
    /// </summary>
    public XYZ Basepoint
    {
        get => _grid.Basepoint;
        set => _grid.Basepoint = value;
    }

    [Category("Style")]
    public Color Color
    {
        get => _grid.Color;
        set => _grid.Color = value;
    }
    /// <summary>
    /// Normal has only a getter, so it changes only through FlipNormal.
    /// </summary>
    public XYZ Normal => _grid.Normal;

    [DisplayName("Columns")]
    [Category("Layout")]
    [Description("Length")]
    public double ColumnSpacing
    {
        get => _grid.ColumnSpacing;
        set => _grid.ColumnSpacing = value;
    }

    [DisplayName("Rows")]
    [Category("Layout")]
    [Description("Length")]
    public double RowSpacing
    {
        get => _grid.RowSpacing;
        set => _grid.RowSpacing = value;
    }

    [DisplayName("Angle")]
    [Category("Layout")]
    [Description("Degree")]
    public double GridOrientationDegrees
    {
        get => _grid.GridOrientationDegrees;
        set => _grid.GridOrientationDegrees = value;
    }

    [DisplayName("Center")]
    [Category("Layout")]
    public XY GridCenter
    {
        get => _grid.GridCenter;
        set => _grid.GridCenter = value;
    }

    [DisplayName("Points")]
    [Category("Display")]
    public bool ShowPoints
    {
        get => _grid.ShowPoints;
        set => _grid.ShowPoints = value;
    }

    [DisplayName("Values")]
    [Category("Display")]
    public bool ShowValues
    {
        get => _grid.ShowValues;
        set => _grid.ShowValues = value;
    }

    [DisplayName("Heatmap")]
    [Category("Display")]
    public bool ShowHeatmap
    {
        get => _grid.ShowHeatmap;
        set => _grid.ShowHeatmap = value;
    }

    [DisplayName("Summary")]
    [Category("Display")]
    public bool ShowSummary
    {
        get => _grid.ShowSummary;
        set => _grid.ShowSummary = value;
    }

    [DisplayName("Criteria")]
    [Category("Target")]
    [Description("Illuminance")]
    public Criteria Criteria
    {
        get => _grid.Criteria;
        set => _grid.Criteria = value;
    }

    /// <summary>
    /// Results has only a getter and is shown for display only.
    /// </summary>
    [Category("Results")]
    public Result Results => _grid.Results;

    [DisplayName("Lower Limit")]
    [Category("Style")]
    [Description("Illuminance")]
    public CalcLimit LowerLimit
    {
        // While the grid has no limit, each read returns a new CalcLimit that is not stored. Only
        // assigning through the setter stores a limit in the grid.
        get => _grid.LowerLimit ?? new CalcLimit { Color = DomainData.Calc.CalcLimit.DefaultLowerColor };
        set => _grid.LowerLimit = value;
    }

    [DisplayName("Upper Limit")]
    [Category("Style")]
    [Description("Illuminance")]
    public CalcLimit UpperLimit
    {
        get => _grid.UpperLimit ?? new CalcLimit { Color = DomainData.Calc.CalcLimit.DefaultUpperColor };
        set => _grid.UpperLimit = value;
    }

    /// <summary>
    /// The host and level ids are shown under DEBUG. PropertyContainer's Level handling does not
    /// cover this wrapper.
    /// </summary>
    [Category("DEBUG")]
    public Guid HostGuid { get => _grid.HostGuid; set => _grid.HostGuid = value; }

    [Category("DEBUG")]
    public Guid LevelGuid { get => _grid.LevelGuid; set => _grid.LevelGuid = value; }

    /// <summary>
    /// Delegates to the grid. PropertyContainer calls this when a FlipNormal value is set on this
    /// wrapper.
    /// </summary>
    public void FlipNormal()
    {
        _grid.FlipNormal();
    }
}
