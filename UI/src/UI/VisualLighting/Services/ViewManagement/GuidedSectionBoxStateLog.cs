using System.Globalization;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// What the guided section-box step read from a 3D view: whether the view has a section box the user can drag
/// (a non-template 3D view, not locked, with its section box on) and whether a prepared working view should be used
/// instead.
/// </summary>
public sealed record GuidedSectionBoxStateLog(
    long ViewId,
    bool IsTemplate,
    bool IsLocked,
    bool SectionBoxActive)
{
    public bool HostSectionBoxUserDraggable => ViewId >= 0 && !IsTemplate && !IsLocked && SectionBoxActive;

    public bool ShouldUsePreparedView => !HostSectionBoxUserDraggable;

    public string ToDiagnosticString() => string.Create(CultureInfo.InvariantCulture,
        $"view={ViewId} template={IsTemplate} locked={IsLocked} sectionBox={SectionBoxActive} draggable={HostSectionBoxUserDraggable}");
}
