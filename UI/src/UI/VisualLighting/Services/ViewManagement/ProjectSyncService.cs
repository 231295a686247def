/*
 * Follows one view of one document, raising SectionBoxChanged when a host edit touches that view.
 * SetMonitoredView stores the pair under a lock and moves the single DocumentChanged handler to
 * that document's application. ClearMonitoredView drops the pair and detaches the handler.
 * EnsureMonitoringAsync re-attaches for the stored document. On each change the handler checks
 * that the change is to the same document object, that the view is among the modified ids and that
 * no suppression scope is open, then passes on the view's active section box or null.
 * SuppressSyncBack scopes nest through a shared counter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// Watches one view through the host's DocumentChanged event and raises
/// <see cref="SectionBoxChanged"/> when that view was modified and sync back is not suppressed.
/// </summary>
public sealed class ProjectSyncService : IProjectSyncService
{
    private readonly object _gate = new();
    private View? _view;
    private Document? _document;
    private Autodesk.Revit.ApplicationServices.Application? _subscribedApp;
    /// <summary>
    /// Number of open SyncBackSuppressor scopes, changed only through Interlocked, so scopes opened
    /// on different threads still balance.
    /// </summary>
    private int _suppressions;

    public event EventHandler<BoundingBoxXYZ?>? SectionBoxChanged;

    /// <summary>True while at least one suppression scope is open.</summary>
    public bool IsSyncBackSuppressed => Volatile.Read(ref _suppressions) > 0;

    public void SetMonitoredView(View view, Document document)
    {
        lock (_gate)
        {
            _view = view;
            _document = document;
        }
        // A null document gives a null application here, which detaches the handler just as
        // ClearMonitoredView does.
        Subscribe(document?.Application);
    }

    public void ClearMonitoredView()
    {
        lock (_gate)
        {
            _view = null;
            _document = null;
        }
        Subscribe(null);
    }

    public Task EnsureMonitoringAsync()
    {
        Document? document;
        // The document is read under the lock, and Subscribe then takes the lock again on its own.
        lock (_gate) document = _document;
        if (document != null)
            Subscribe(document.Application);
        return Task.CompletedTask;
    }

    public SyncBackSuppressor SuppressSyncBack()
    {
        Interlocked.Increment(ref _suppressions);
        return new SyncBackSuppressor(this);
    }

    private void Subscribe(Autodesk.Revit.ApplicationServices.Application? app)
    {
        lock (_gate)
        {
            // Repeating a call for the same application, or null twice, returns here, so the
            // handler is never attached twice to one application.
            if (ReferenceEquals(_subscribedApp, app))
                return;
            if (_subscribedApp != null)
                _subscribedApp.DocumentChanged -= OnDocumentChanged;
            _subscribedApp = app;
            if (app != null)
                app.DocumentChanged += OnDocumentChanged;
        }
    }

    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        View? view;
        Document? document;
        lock (_gate)
        {
            view = _view;
            document = _document;
        }
        // The document is matched by reference, so changes in any other open document are ignored
        // even when they touch an element with the same id.
        if (view == null || IsSyncBackSuppressed || !ReferenceEquals(e.GetDocument(), document))
            return;
        if (!e.GetModifiedElementIds().Contains(view.Id))
            return;
        // Subscribers get null both when the view is not a 3D view and when its section box is
        // off.
        var box = view is View3D view3D && view3D.IsSectionBoxActive ? view3D.GetSectionBox() : null;
        SectionBoxChanged?.Invoke(this, box);
    }

    /// <summary>One suppression scope: disposing it ends it (once).</summary>
    public sealed class SyncBackSuppressor : IDisposable
    {
        private ProjectSyncService? _owner;

        internal SyncBackSuppressor(ProjectSyncService owner) => _owner = owner;

        public void Dispose()
        {
            // Exchange clears the owner on the first Dispose, so disposing one scope twice lowers
            // the count only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner != null)
                Interlocked.Decrement(ref owner._suppressions);
        }
    }
}
