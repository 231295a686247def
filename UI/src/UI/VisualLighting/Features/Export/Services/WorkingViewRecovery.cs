using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The working view a page load resumes (or -1 with the selection cleared), and the view to return to.</summary>
public sealed record WorkingViewRecovery(long WorkingViewId, View? RecoveredWorkingView, bool ClearSelection, long ReturnToViewId);
