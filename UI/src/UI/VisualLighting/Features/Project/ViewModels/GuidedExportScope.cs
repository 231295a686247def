namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The scope the guided export's first step sets: the selected levels and rooms, a section box, or the full project.
/// </summary>
public enum GuidedExportScope
{
    None,
    LevelsRooms,
    SectionBox,
    FullProject
}
