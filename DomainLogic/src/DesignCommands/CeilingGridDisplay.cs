/*
 * Sets ceiling grid line visibility from an optional "grids" flag, or toggles the current state
 * when no flag is given. ApplyParameters stores the flag in a nullable field. Execute resolves a
 * missing flag by reading the current visibility and inverting it. It then asks the grid
 * visibility service for an entity change and commits that change only if it has changes. Every
 * path finishes through OnEnded.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Toggles whether ceiling grid lines are displayed in the drawing view.
/// When the 'grids' parameter is provided, sets visibility explicitly; otherwise inverts current state.
/// </summary>
internal class CeilingGridDisplay : BaseDesignCmd
{
    /// <summary>
    /// Null means no explicit setting was given. Once Execute fills it in, it stays set on this
    /// instance, so a repeated Execute applies the same value instead of toggling again.
    /// </summary>
    private bool? show;

    public CeilingGridDisplay(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "ceilinggriddisplay";
        DisplayName = "Ceiling Grid Visibility";
        Description = "Change ceiling grid display";
        Summary = "Ceiling Grid Visibility toggles the display of ceiling grid lines in the drawing view. When enabled, the regular grid lines detected from imported building geometry are shown as faint reference lines, helping you align luminaire placements with the ceiling module. When disabled, the ceiling grid lines are hidden to reduce visual clutter.";
        InputMode = InputMode.None;
        // The "t" hot key runs this command by its Name.
        HotKeys = [new() { CommandName = Name, Key = "t" }];

    }

    public override void ApplyParameters(Dictionary<string, object>? parameters)
    {
        if (parameters is not null && parameters.ContainsKey("grids"))
        {
            // The value is cast directly, so a non-bool value under "grids" throws
            // InvalidCastException. Without the key, the field keeps its previous value.
            show = (bool)parameters["grids"];
        }
    }

    public override void Start()
    {
        Execute();
    }

    public void Execute()
    {
        if (!show.HasValue)
        {
            // Toggle case: if the grid lines are visible now, show becomes false, and the reverse.
            show = !CeilingGridLineVisibility.AreCeilingGridLinesVisible(project);
        }
        if (show is not null)
        {
            EntityChange? entityChange = CeilingGridLineVisibility.ToggleGridLines(project, show.Value);
            // A null change, or one with no changes (the grid is already in the requested state),
            // ends with Success false and nothing committed.
            if (entityChange is not null && entityChange.HasChanges)
            {
                // The committed result, not the local change, is returned to the caller as the
                // command's entities.
                var committed = project.CommitChange(entityChange);
                OnEnded(new DesignerCommandResult
                {
                    Status = $"Ceiling grid visibility changed",
                    Success = true,
                    Entities = committed
                });
            }
            else
            {
                OnEnded(new DesignerCommandResult{ Status = "No changes made", Success = false, Entities = null });
            }
        }
        else
        {
            OnEnded(new DesignerCommandResult{ Status = "No setting passed to command", Success = false, Entities = null });
        }
    }
}
