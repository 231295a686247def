using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>Which phase status an override entry of the phase list stands for.</summary>
public enum PhaseOverrideKind
{
    New = 0,
    Existing = 1,
    Temporary = 2
}

/// <summary>
/// An entry of a phase list: a phase of the document (its element id and name), or a phase
/// status override ("New Construction", "Existing", "Temporary") that has no element.
/// </summary>
public sealed class PhaseItem
{
    public PhaseItem(long phaseId, string name)
    {
        PhaseId = phaseId;
        Name = name;
    }

    public PhaseItem(string name, PhaseOverrideKind kind)
    {
        PhaseId = -1;
        Name = name;
        OverrideKind = kind;
    }

    /// <summary>The phase element's id; -1 for an override entry.</summary>
    public long PhaseId { get; }

    public string Name { get; }

    /// <summary>Set for an override entry, null for a phase of the document.</summary>
    public PhaseOverrideKind? OverrideKind { get; }

    public ElementId ElementId => new(PhaseId);

    /// <summary>A divider line of the phase drop-down, not a choice.</summary>
    public bool IsSeparator { get; init; }

    /// <summary>The drop-down's "create a phase" entry, an action rather than a phase.</summary>
    public bool IsCreateAction { get; init; }

    public override string ToString() => Name;
}
