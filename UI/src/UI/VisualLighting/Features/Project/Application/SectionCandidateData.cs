using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.Application;

/// <summary>The active 3D view's section box, read when selected rooms have no plan box of their own.</summary>
public sealed record SectionCandidateData(long ViewId, BoundingBoxXYZ SectionBox);
