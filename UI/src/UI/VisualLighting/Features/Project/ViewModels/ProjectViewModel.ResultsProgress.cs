using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services.Analysis;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>What ViewSelectionRefresh.cs reads: results progress, bound-change replay, reference levels, the load request, the review
/// window and the applied design area.</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>The cancellation of the results load in progress (null: none runs).</summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>The source of the results load in progress; progress of any other source is dropped.</summary>
    private object? _resultManager;

    /// <summary>The key of the bounds the room candidates were last computed for; null: recompute.</summary>
    private string? _lastBoundsKey;

    private readonly PendingBoundsComposer _boundsComposer = new();
    private readonly ProjectEnvironmentSession _environmentSession = new();
    private VisualWorkingViewActivation? _lifecycleServiceInstance;
    private VisualWorkingViewActivation _lifecycleService => _lifecycleServiceInstance ??= new VisualWorkingViewActivation(this);

    /// <summary>Set once the review window was opened for the working view.</summary>
    private bool _isRestoringReviewWindowOnOpen;

    /// <summary>The level the referenced height is measured from (null: none chosen).</summary>
    private ComposerLevelNode? _referenceLevel;

    private readonly ReferenceLevelReset _resetReferenceLevel = new();

    /// <summary>The kind of design area applied to the working view (null: none).</summary>
    [ObservableProperty] private string? appliedAreaType;

    /// <summary>The level of the applied design area (null: none).</summary>
    [ObservableProperty] private long? appliedLevelId;

    /// <summary>The height of the chosen ceiling above the reference level, as shown.</summary>
    [ObservableProperty] private string referencedLevelHeightText = string.Empty;

    /// <summary>The preset of the point display and of the heat map (0: the default one).</summary>
    [ObservableProperty] private int selectedPointPresetIndex;
    [ObservableProperty] private int selectedHeatmapPresetIndex;

    /// <summary>The names of the levels the ceiling options belong to.</summary>
    public IReadOnlyList<string> CeilingLevelNames =>
        _allLevels.Where(l => l.Rooms.Count > 0 || l.CheckState != false).Select(l => l.Name).ToList();

    private void UpdateResultsProgressUi(ResultProgressEventArgs args)
    {
        StatusText = args.Total > 0
            ? string.Format(CultureInfo.CurrentCulture, "Loading results {0}/{1}", args.Completed, args.Total)
            : null;
        IsStatusError = false;
    }

    /// <summary>A fixture list from a binding replaces the page's list (handlers moved to the new items).</summary>
    private void UpdateLightingFixturesSafe(List<LightingFixtureItem> fixtureItems)
    {
        foreach (var item in _allLightingFixtureItems)
        {
            item.PropertyChanged -= OnFixtureItemVisibilityChanged;
            item.DemolishToggleRequested -= OnFixtureDemolishToggleRequested;
        }
        _allLightingFixtureItems = fixtureItems.ToList();
        foreach (var item in _allLightingFixtureItems)
        {
            item.PropertyChanged += OnFixtureItemVisibilityChanged;
            item.DemolishToggleRequested += OnFixtureDemolishToggleRequested;
        }
        FilterLightingFixtures();
    }

    /// <summary>The room and level bound options follow the tree again.</summary>
    private void UpdateBoundsRooms() => RebuildElevOptions();

    private void UpdateBoundsLevels() => RebuildElevOptions();

    private bool CanSetReferenceLevels() => _allLevels.Any(l => l.CheckState != false);

    /// <summary>The lowest selected level becomes the reference level of the shown height.</summary>
    [RelayCommand(CanExecute = nameof(CanSetReferenceLevels))]
    private Task SetReferenceLevelsAsync()
    {
        _referenceLevel = _allLevels.Where(l => l.CheckState != false).OrderBy(l => l.ProjectElevation).FirstOrDefault();
        _resetReferenceLevel.SetActive(_referenceLevel != null);
        DisplayReferencedLevelHeight();
        return Task.CompletedTask;
    }

    /// <summary>Shows the ceiling's height above the reference level (the live ceiling when no choice is made).</summary>
    private void DisplayReferencedLevelHeight()
    {
        var ceiling = _userCeilingChoiceValue ?? _liveSyncedCeilingZ;
        ReferencedLevelHeightText = _referenceLevel != null && ceiling.HasValue
            ? string.Format(CultureInfo.CurrentCulture, "{0}: {1:0.##} ft", _referenceLevel.Name, ceiling.Value - _referenceLevel.ProjectElevation)
            : string.Empty;
    }

    /// <summary>No reference level chosen any more.</summary>
    private void ClearSelectedReferenceLevelState()
    {
        _referenceLevel = null;
        _resetReferenceLevel.SetActive(false);
        DisplayReferencedLevelHeight();
    }

    private int GetSelectedPointPresetIndex() => SelectedPointPresetIndex;

    private int GetSelectedHeatmapPresetIndex() => SelectedHeatmapPresetIndex;

    /// <summary>Default floor heights found for the view become the view's floor options.</summary>
    private void OnDefaultFloorsResult(IReadOnlyList<double> floorElevations)
    {
        _viewFloorElevs = floorElevations.ToArray();
        RebuildElevOptions();
    }

    /// <summary>Hides in the active view the fixtures marked demolished or excluded (HiddenElementHelper).</summary>
    private Task HideExcludedLightingFixturesInActiveViewAsync() =>
        RunRevitAsync(app =>
        {
            if (app.ActiveUIDocument?.Document is { } doc)
                HiddenElementHelper.UpdateDemolishedElements(doc);
        });

    /// <summary>Shows a tooltip on the button that opened the review window.</summary>
    private static void ShowTooltipAnchoredTo(IntPtr windowHandle, FrameworkElement? anchor, bool visible)
    {
        if (anchor == null) return;
        anchor.Dispatcher.BeginInvoke(new Action(() =>
            anchor.ToolTip = visible ? "The 3D view is open." : "The 3D view could not be shown."));
    }

    /// <summary>Bound changes queued for the page (swapped floor/ceiling lists, refreshed rooms/levels).</summary>
    private sealed class PendingBoundsComposer
    {
        private readonly List<PendingBoundsChange> _pending = new();

        /// <summary>The queued changes, handed out once.</summary>
        public List<PendingBoundsChange> ApplyPending(UI.VisualLighting.Services.ViewManagement.RoomAxes changedAxes)
        {
            var changes = _pending.ToList();
            _pending.Clear();
            return changes;
        }
    }

    /// <summary>The page's environment: the default-floors query in progress.</summary>
    private sealed class ProjectEnvironmentSession
    {
        public CancellationTokenSource? DefaultFloorsCts { get; set; }
    }

    /// <summary>Whether the reference level is in effect (the reset turns it off).</summary>
    private sealed class ReferenceLevelReset
    {
        public bool IsActive { get; private set; }

        public void SetActive(bool active) => IsActive = active;
    }

    /// <summary>Makes a view the active view (the visual working view used directly).</summary>
    private sealed class VisualWorkingViewActivation
    {
        private readonly ProjectViewModel _owner;
        public VisualWorkingViewActivation(ProjectViewModel owner) => _owner = owner;

        public Task ActivateVisualWorkingViewAsync(long viewId, ILogger logger) =>
            _owner.RunRevitAsync(app =>
            {
                var uiDocument = app.ActiveUIDocument;
                if (uiDocument?.Document?.GetElement(viewId.ToElementId()) is View view)
                    uiDocument.ActiveView = view;
                else
                    logger.LogWarning("[WorkingView] View {ViewId} not found for activation", viewId);
            });
    }
}

/// <summary>Room candidates from the rooms themselves: a room's floor and its ceiling (floor plus height).</summary>
internal static class RoomCandidateCacheExtensions
{
    public static void AddRange(
        this Dictionary<long, (IReadOnlyList<double> Floors, IReadOnlyList<double> Ceilings)> cache,
        IEnumerable<Room> rooms)
    {
        foreach (var room in rooms)
        {
            var floor = (room.Level?.Elevation ?? 0) + room.BaseOffset;
            cache[room.Id.GetRevitIdValue()] = (new[] { floor }, new[] { floor + room.UnboundedHeight });
        }
    }
}
