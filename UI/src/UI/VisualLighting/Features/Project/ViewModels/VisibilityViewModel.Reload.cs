/*
 * Reloads derived visibility state for the view model: it recomputes category complexity scores,
 * reloads visual overrides from the designer document, and restores category visibility to the
 * snapshots taken from the project. Work runs off the UI thread and switches back through the
 * dispatcher for property notifications and preview refreshes. The resulting show/hide lists are
 * then pushed to Revit through the preset or full-reset push methods. Complexity runs are
 * superseded by swapping in a new cancellation source, so a newer refresh cancels an older one
 * still in flight.
 */
#nullable disable
#pragma warning disable MVVMTK0034
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using UI.VisualLighting.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset,
    IExportVisibilityContext
{
    // ── Complexity scoring ─────────────────────────────────────────────────

    async Task RefreshCategoryComplexityAsync()
    {
        var newCts = new CancellationTokenSource();
        // Atomically installs this run's token source and takes the previous one, so only the
        // newest scoring run keeps going.
        var old = Interlocked.Exchange(ref _complexityCts, newCts);
        if (old != null)
        {
            try
            {
                // The previous run's finally block may already have disposed this source, so
                // cancelling can throw ObjectDisposedException, which is ignored.
                old.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            old.Dispose();
        }

        // The version is only compared in the log message below, so a stale run still raises the
        // notifications.
        var version = Interlocked.Increment(ref _complexityScoreVersion);
        var workingViewElementId = await UIThread.GetDispatcher().InvokeAsync(() => WorkingViewElementId).Task;

        try
        {
            _logger.LogDebug(
                "[VisibilityComplexity] Starting category complexity scoring for view {ViewId}",
                workingViewElementId);
            // ConfigureAwait(false) lets the continuation leave the UI thread, which is why the
            // notifications below go through the dispatcher.
            var scores =
                await _complexityService.CalculateCategoryWeightedScoresAsync(workingViewElementId, newCts.Token)
                    .ConfigureAwait(false);
            await UIThread.GetDispatcher().InvokeAsync(() =>
            {
                _logger.LogDebug(
                    "[VisibilityComplexity] Applying refreshed category complexity scores. VersionMatch={IsCurrent} Version={Version}",
                    version == _complexityScoreVersion,
                    version);
                // Explicitly raise the change notification even if reference identity is unchanged.
                OnPropertyChanged(nameof(CategoryComplexityByCategoryId));
                OnPropertyChanged(nameof(ComplexityNormalizerMax));
            });
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("[VisibilityComplexity] Category complexity scoring was cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[VisibilityComplexity] Failed to refresh category complexity scores");
        }
        finally
        {
            // The field is cleared only if no newer run has replaced it, so a later run's source
            // is not lost.
            if (ReferenceEquals(_complexityCts, newCts))
                _complexityCts = null;
            newCts.Dispose();

            // This runs after success, cancellation or failure alike, and the overlay task is
            // started without being awaited.
            await UIThread.GetDispatcher().InvokeAsync(() =>
            {
                _ = OpenComplexityOverlayIfRequestedAsync();
            });
        }
    }

    // ── Visual overrides ─────────────────────────────────────────────────────

    async Task ReloadVisualOverridesAsync()
    {
        var result = await _complexityService.GetVisualCategoryOverridesAsync(ActiveSessionDesignerDocument);

        if (!IsGuidedCategoryContext)
        {
            // Outside guided context, cached overrides are kept when there is no designer document
            // and they are non-empty; otherwise the fresh result replaces them.
            if (result.HasDesignerDocument || _visualOverrides == null || _visualOverrides.Count == 0)
                _visualOverrides = result.Overrides;
        }

        // This comparison happens before HasVisualDesignerDocument is updated below, so the
        // summary is notified only when the flag actually flips.
        if (HasVisualDesignerDocument != result.HasDesignerDocument)
            NotifyOptimizationSummaryChanged();

        await UIThread.GetDispatcher().InvokeAsync(() =>
        {
            HasVisualDesignerDocument = result.HasDesignerDocument;
            RefreshVisualOverridePreview();
        });

        // Revit is only updated in Visual mode outside guided context, with categories loaded and
        // a designer document present.
        if (IsGuidedCategoryContext || _filterMode != CategoryFilterMode.Visual || _allCategories.Count <= 0 ||
            !HasVisualDesignerDocument)
            return;

        var (toShow, toHide) = ResolvePresetCategories(CategoryFilterMode.Visual);
        await PushPresetToRevitAsync(toShow, toHide);
    }

    // ── Project document restore ─────────────────────────────────────────────

    async Task RestoreCategoryVisibilityFromProjectAsync()
    {
        // All three snapshots from the project must exist; otherwise there is nothing to restore
        // to.
        if (_initialCategoryVisibility == null || _initialTypeVisibility == null || _initialCategoryModes == null)
            return;

        ResetIsolationIfActive();

        if (_filterMode == CategoryFilterMode.LightingRecommendation)
        {
            // Saving an empty map clears the stored custom modes, and the in-memory modes return
            // to the defaults.
            _appearanceService.SaveCustomRecommendationModes(new Dictionary<string, string>());
            _recommendationModes = new Dictionary<BuiltInCategory, VisibilityMode>(RecommendationDefaultModes);
            _recommendationModified = false;
            var (toShow, toHide) = ResolvePresetCategories(CategoryFilterMode.LightingRecommendation);
            await UIThread.GetDispatcher().InvokeAsync(() =>
            {
                RefreshRecommendationPreview();
            });
            await PushPresetToRevitAsync(toShow, toHide);
        }
        else if (_filterMode == CategoryFilterMode.Visual)
        {
            // Only the visual overrides are reloaded from the project document.
            var overrideResult = await _complexityService.GetVisualCategoryOverridesAsync(ActiveSessionDesignerDocument);
            HasVisualDesignerDocument = overrideResult.HasDesignerDocument;
            _visualOverrides = overrideResult.Overrides;
            var (toShow, toHide) = ResolvePresetCategories(CategoryFilterMode.Visual);
            await UIThread.GetDispatcher().InvokeAsync(() =>
            {
                RefreshVisualOverridePreview();
            });
            await PushPresetToRevitAsync(toShow, toHide);
        }
        else
        {
            var typesToUnhide = new List<long>();
            var typesToHide = new List<long>();
            await UIThread.GetDispatcher().InvokeAsync(() =>
            {
                foreach (var item in _allCategories)
                {
                    // A missing entry counts as false. For example, a category that is enabled and
                    // not type-hidden goes to the unhide list, while one that is enabled but
                    // type-hidden, or not enabled at all, goes to the hide list.
                    bool wasEnabled = _initialCategoryVisibility.TryGetValue(item.CategoryId, out var e) && e;
                    bool wasHidden = _initialTypeVisibility.TryGetValue(item.CategoryId, out var th) && th;
                    if (wasEnabled && !wasHidden) typesToUnhide.Add(item.CategoryId);
                    else if (!wasEnabled || wasHidden) typesToHide.Add(item.CategoryId);
                }
            });
            await PushFullResetToRevitAsync(_initialCategoryVisibility, typesToUnhide, typesToHide);
            // This is cleared even if the Revit push failed, since that method logs and swallows
            // its errors.
            HasVisibilityChanges = false;
        }
    }
}
