using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The host reads of the project shell's start that LoadAsync (ProjectViewModel.Load) makes through
/// <c>_bootstrap</c>: the active view and the check of a requested view. (The serialized-view, layout and
/// workspace-override members LoadAsync also calls on it are not written.)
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

        private IReadOnlyList<ElementId> _serializedViews = Array.Empty<ElementId>();

        /// <summary>Whether the serialized views are read again from the shared data (no shared data: false).</summary>
        public bool ShouldReload => false;

        /// <summary>The shell layout of a settings folder: the add-in writes none (null).</summary>
        public object Load(string settingsDirectory) => null;

        /// <summary>The raw serialized views of the shared data file: none is written (null).</summary>
        public Task<string> ReadRawSerializedViewsAsync(CancellationToken cancellationToken) => Task.FromResult<string>(null);

        /// <summary>The raw serialized views kept locally for a working view: none (null).</summary>
        public Task<string> ReadLocalWorkingSerializedViewsAsync(long viewId) => Task.FromResult<string>(null);

        /// <summary>The serialized views of raw data: none without data.</summary>
        public Task<SerializedViewsLoad> LoadSerializedViewsFromDataFileAsync(string raw) =>
            Task.FromResult(new SerializedViewsLoad(ReadSerializedViewsFromDataFile(raw), null, true));

        public IReadOnlyList<ElementId> ReadSerializedViewsFromDataFile(string raw) => Array.Empty<ElementId>();

        /// <summary>The serialized view ids last taken.</summary>
        public IReadOnlyList<ElementId> ReadSerializedViewsFromCache() => _serializedViews;

        public Task ReplaceserializedViewIdsAsync(IReadOnlyList<ElementId> views)
        {
            _serializedViews = views ?? Array.Empty<ElementId>();
            return Task.CompletedTask;
        }

        /// <summary>Back to the project defaults: the serialized views taken are dropped.</summary>
        public Task ResetToProjectDefaultsAsync(requestPropertyType first, requestPropertyType second)
        {
            _serializedViews = Array.Empty<ElementId>();
            return Task.CompletedTask;
        }

        /// <summary>Workspace overrides are stored by no file of the add-in: nothing to replay.</summary>
        public Task ReplayWorkspaceOverridesToViewAsync(long viewId, IReadOnlyList<ElementId> placementTypes) => Task.CompletedTask;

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
