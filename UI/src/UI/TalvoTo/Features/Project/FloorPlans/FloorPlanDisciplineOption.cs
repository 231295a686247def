using Autodesk.Revit.DB;

namespace UI.TalvoTo.Features.Project.FloorPlans;

/// <summary>
/// A view discipline, labelled with its enum name.
/// </summary>
public sealed record FloorPlanDisciplineOption(string Label, ViewDiscipline Discipline);
