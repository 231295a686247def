namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// One-shot navigation requests the project page consumes on its next load: which section to open
/// (calculation results filter, luminaire schedule), whether to enable all scenes (and the Revit scene),
/// the phase filter, the view to open and the import pages to show. Each flag is cleared by the load that
/// acts on it.
/// </summary>
internal sealed class ProjectNavigationContext
{
    /// <summary>The phase name that asks for no phase filter (the saved one is cleared).</summary>
    public const string NoPhaseFilterValue = "<none>";

    public bool AnalysisFilter { get; set; }
    public bool LightingSchedule { get; set; }
    public bool EnableAllScenes { get; set; }
    public bool? IncludeRevitScene { get; set; }

    public string PhaseName { get; set; }
    public bool MatchVv { get; set; }

    /// <summary>Host id of the view to open; negative = none.</summary>
    public long ViewId { get; set; } = -1;
    public long? RestoreCheckpointView { get; set; }

    public bool ShowLuminaireSchedule { get; set; }
    public bool ShowCalculationResultsImport { get; set; }
    public bool ShowCreateCalculationImport { get; set; }
    public bool ShowSerializeImport { get; set; }
    public bool ShowAllSettingsImport { get; set; }
    public bool TrySettingsImport { get; set; }
}
