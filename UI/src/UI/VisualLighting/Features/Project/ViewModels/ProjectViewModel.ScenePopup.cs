using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Views;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The scene selector popup's host and the view selector's refresh after a load (ProjectViewModel.PageProperties).</summary>
public sealed partial class ProjectViewModel
{
    private readonly ScenePopupHost _popupHost = new();

    /// <summary>The open scene popup and the token sources of its opening.</summary>
    private sealed class ScenePopupHost
    {
        private SceneVisibilityPopup? _popup;
        private CancellationTokenSource? _ok;
        private CancellationTokenSource? _cancel;

        public void Register(SceneVisibilityPopup popup, CancellationTokenSource ok, CancellationTokenSource cancel)
        {
            Release();
            _popup = popup;
            _ok = ok;
            _cancel = cancel;
        }

        /// <summary>Closes the popup; the opening's tokens are cancelled and released.</summary>
        public void Close(SceneVisibilityPopup popup)
        {
            if (!ReferenceEquals(popup, _popup))
                return;
            popup.IsOpen = false;
            Release();
        }

        private void Release()
        {
            _cancel?.Cancel();
            _ok?.Dispose();
            _cancel?.Dispose();
            _popup = null;
            _ok = null;
            _cancel = null;
        }
    }

    /// <summary>Hides the scene popup and releases its opening.</summary>
    private Task HidePopupAndDisposeAsync(SceneVisibilityPopup popup)
    {
        _popupHost.Close(popup);
        return Task.CompletedTask;
    }

    private SectionViewRefresh? _sectionViewRefresh;

    private SectionViewRefresh _sectionRefresh => _sectionViewRefresh ??= new SectionViewRefresh(this);

    private sealed record SectionViewRefreshResult(ViewItem? SelectedView);

    /// <summary>Resolves the view selector's views on the host thread.</summary>
    private sealed class SectionViewRefresh
    {
        private readonly ProjectViewModel _owner;

        public SectionViewRefresh(ProjectViewModel owner) => _owner = owner;

        public async Task<SectionViewRefreshResult> RefreshAsync(long activeViewId, bool preserveSessionScope, bool hasManualSelection,
            CancellationToken cancellationToken, Func<Document, long, ResolvedViews> resolve)
        {
            var views = await _owner._revit.RunAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                return doc == null ? null : resolve(doc, activeViewId);
            }, cancellationToken);
            return new SectionViewRefreshResult(views?.SelectedView);
        }
    }

    /// <summary>The pending view (a view requested before the load), else the active view, is selected.</summary>
    private void ApplyPendingOrDefaultView(ResolvedViews views, long activeViewId)
    {
        long wanted = _pendingViewId ?? activeViewId;
        views.SelectedView = views.Items.FirstOrDefault(v => !v.IsSeparator && v.ElementId == wanted)
                             ?? views.Items.FirstOrDefault(v => !v.IsSeparator && v.ElementId == activeViewId)
                             ?? views.SelectedView;
    }

    /// <summary>The view selector shows <paramref name="view" /> (by id) without starting a view load.</summary>
    private void SyncSelectedViewForLevel(ViewItem view)
    {
        var match = AvailableViews.FirstOrDefault(v => !v.IsSeparator && v.ElementId == view.ElementId);
        if (match == null || ReferenceEquals(match, _selectedView))
            return;
        _selectedView = match;
        OnPropertyChanged(nameof(SelectedView));
    }
}
