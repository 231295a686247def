/*
 * Applies optional on/off switches for grid display. ApplyParameters records only the keys that
 * are present. Start then runs Execute at once, so parameters must already be applied by then.
 * Execute writes each given switch to the first ProjectSettings entity and to every CalcGrid, and
 * tracks all of them in one change. A switch that was not passed leaves the matching setting
 * untouched everywhere.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Changes the calc grid display settings (points, values, heatmap, summary, grid visibility) of
/// the project and of every calc grid. Only the keys passed are changed.
/// </summary>
internal class GridDisplay : BaseDesignCmd
{
    /// <summary>
    /// Null means the key was not passed, so the matching setting is left unchanged.
    /// </summary>
    private bool? showPoints;
    private bool? showValues;
    private bool? showHeatmap;
    private bool? showSummary;
    private bool? showGrids;

    public GridDisplay(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "griddisplay";
        DisplayName = "Grid Display Settings";
        Description = "Change project calc grid display settings";
        Summary = "Grid Display Settings controls how calculation grids are shown in the drawing: their points, values, heatmap and summary tag, and whether grids are shown at all.\n\nChanges take effect immediately and are saved with the project. They are typically controlled from the grids tab.";
        InputMode = InputMode.None;
    }

    /// <summary>
    /// A key that is present must hold a boxed bool.
    /// </summary>
    public override void ApplyParameters(Dictionary<string, object> parameters)
    {
        // With a null dictionary every switch stays null, and Execute ends with "No setting passed
        // to command".
        if (parameters == null) return;
        // The cast unboxes directly, so a value of any other type throws InvalidCastException, and
        // a null value throws NullReferenceException.
        if (parameters.ContainsKey("points")) showPoints = (bool)parameters["points"];
        if (parameters.ContainsKey("values")) showValues = (bool)parameters["values"];
        if (parameters.ContainsKey("heatmap")) showHeatmap = (bool)parameters["heatmap"];
        if (parameters.ContainsKey("summary")) showSummary = (bool)parameters["summary"];
        if (parameters.ContainsKey("grids")) showGrids = (bool)parameters["grids"];
    }

    public override void Start()
    {
        Execute();
    }

    public override bool StepComplete()
    {
        Execute();
        return true;
    }

    public void Execute()
    {
        // With no switch set at all, the command fails before touching settings or grids.
        if (showPoints == null && showValues == null && showHeatmap == null && showSummary == null && showGrids == null)
        {
            OnEnded(new DesignerCommandResult { Status = "No setting passed to command", Success = false });
            return;
        }

        var change = new EntityChange { Label = DisplayName };
        // Only the first ProjectSettings is updated. If there is none, the grids are still
        // changed.
        var settings = project.GetEntityType<ProjectSettings>().FirstOrDefault();
        if (settings != null)
        {
            if (showPoints != null) settings.GridShowPoints = showPoints.Value;
            if (showValues != null) settings.GridShowValues = showValues.Value;
            if (showHeatmap != null) settings.GridShowHeatmap = showHeatmap.Value;
            if (showSummary != null) settings.GridShowSummary = showSummary.Value;
            if (showGrids != null) settings.GridsVisible = showGrids.Value;
            change.TrackChanged([settings]);
        }

        foreach (var grid in project.GetEntityType<CalcGrid>())
        {
            if (showPoints != null) grid.ShowPoints = showPoints.Value;
            if (showValues != null) grid.ShowValues = showValues.Value;
            if (showHeatmap != null) grid.ShowHeatmap = showHeatmap.Value;
            if (showSummary != null) grid.ShowSummary = showSummary.Value;
            // The "grids" switch sets each grid's IsVisible, matching GridsVisible on the
            // settings.
            if (showGrids != null) grid.IsVisible = showGrids.Value;
            change.TrackChanged([grid]);
        }

        // HasChanges is false only when there are no project settings and no grids to track.
        if (!change.HasChanges)
        {
            OnEnded(new DesignerCommandResult { Status = "No changes made", Success = false });
            return;
        }
        // One commit covers the settings and all grids, so a single undo reverts them together.
        var committed = project.CommitChange(change);
        OnEnded(new DesignerCommandResult { Status = "Grid display changed", Success = true, Entities = committed });
    }
}
