namespace Warp.Import;

/// <summary>
/// A part of an import that was skipped while the rest (luminaires and other changes) was
/// applied; the Export page shows each as a warning notice.
/// </summary>
public enum ImportWarning
{
    MaterialOverridesNotApplied = 0,
    ScheduleNotCreated = 1
}
