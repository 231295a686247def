using System.Threading.Tasks;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The host reads of the project shell's start that LoadAsync (ProjectViewModel.17) makes through
/// <c>_bootstrap</c>: the active view and the check of a requested view. (The serialized-view, layout and
/// workspace-override members LoadAsync also calls on it are not written: see /work/notes/015_proj3.md.)
/// </summary>
public sealed partial class ProjectViewModel
{
    private ProjectShellBootstrap _bootstrap_;

    private ProjectShellBootstrap _bootstrap => _bootstrap_ ??= new ProjectShellBootstrap(this);

    private sealed class ProjectShellBootstrap
    {
        private readonly ProjectViewModel _owner;

        public ProjectShellBootstrap(ProjectViewModel owner) => _owner = owner;

        /// <summary>The active view of the open document; null when no document or view is open.</summary>
        public Task<ElementId> ResolveActiveViewIdAsync() =>
            _owner._revit.RunAsync(app => app.ActiveUIDocument?.Document?.ActiveView?.Id);

        /// <summary>A requested view is valid while the open document holds it as a view that is not a template.</summary>
        public Task<ScheduleViewValidation> ValidateScheduleViewAsync(long viewId) =>
            _owner._revit.RunAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ScheduleViewValidation.Invalid("No document is open.");
                return doc.GetElement(new ElementId(viewId)) switch
                {
                    View { IsTemplate: true } => ScheduleViewValidation.Invalid("View Not Valid: it is a view template."),
                    View => ScheduleViewValidation.Valid,
                    _ => ScheduleViewValidation.Invalid("View Not Valid: the document has no view " + viewId + ".")
                };
            });
    }

    /// <summary>Whether a requested view can be opened, and why not.</summary>
    private sealed record ScheduleViewValidation(bool IsValid, string Message)
    {
        public static ScheduleViewValidation Valid { get; } = new(true, null);

        public static ScheduleViewValidation Invalid(string message) => new(false, message);
    }
}
