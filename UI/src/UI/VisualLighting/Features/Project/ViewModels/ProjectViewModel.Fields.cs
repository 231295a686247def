/*
 * Holds the project view model's observable state and small predicates. Toolkit-generated
 * properties cover the scene toggle, guided scope, fixture isolation and schedule creation. Plain
 * flags, each reachable through extra wrapper properties, carry the suppression state for bounds
 * updates, analysis rebinding and scene changes. Most predicates read the shared
 * `_analysisSelection` service, so their answers follow whatever level, room or result set it
 * currently holds.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Revit;
using Revit.Utilities.Revit;
using UI.VisualLighting.Common;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels;

#region Class Partial ProjectViewModel
public sealed partial class ProjectViewModel : ObservableObject, INotifyPropertyChanged, IFilterViewModel, IProjectSectionContext, IUiDocumentStateReset, INavigationAwarePage, IProjectBoundsStateSync
{
    [ObservableProperty]
    private bool _isSceneEnabled;

    /// <summary>
    /// Toolkit hook run after IsGuidedWorkflowActive changes; it copies the value onto the current
    /// session's workflow, and with no session or no workflow the value lives only on this view
    /// model.
    /// </summary>
    partial void OnIsGuidedWorkflowActiveChanged(bool value)
    {
        var workflow = _documentSessionService.Current?.Workflow;
        if (workflow != null)
            workflow.IsGuidedWorkflowActive = value;
    }

    /// <summary>
    /// A scope change also raises notifications for the six dependent scope flags and selection
    /// counts, so their bindings refresh together; the initial scope is LevelsRooms.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGuidedScopeSelection))]
    [NotifyPropertyChangedFor(nameof(IsGuidedLevelsRoomsScope))]
    [NotifyPropertyChangedFor(nameof(IsGuidedSectionBoxScope))]
    [NotifyPropertyChangedFor(nameof(IsGuidedFullProjectScope))]
    [NotifyPropertyChangedFor(nameof(GuidedSelectedLevelCount))]
    [NotifyPropertyChangedFor(nameof(GuidedSelectedRoomCount))]
    private GuidedExportScope _guidedScope = GuidedExportScope.LevelsRooms;

    internal static readonly ProjectSection[] FloorPlansFallbackOrder =
    [
        ProjectSection.LevelsRooms,
        ProjectSection.LuminaireSchedule,
        ProjectSection.Visibility,
        ProjectSection.Materials
    ];

    [ObservableProperty]
    private bool _isFixtureIsolationActive;

    [ObservableProperty]
    private string _newScheduleName;

    /// <summary>
    /// Each change re-queries CreateScheduleCommand's CanExecute, so the command's enabled state
    /// tracks this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateScheduleCommand))]
    private bool _canCreateSchedule;

    private bool _suppressBoundsUpdateDuringTreeRebuild;

    /// <summary>
    /// Reads and writes the same backing field as `_suppressBoundsUpdateDuringTreeRebuild`, so both
    /// names always hold one value.
    /// </summary>
    private bool _suppressBoundsUpdateDuringTreeRebuild_int
    {
        get => _suppressBoundsUpdateDuringTreeRebuild;
        set => _suppressBoundsUpdateDuringTreeRebuild = value;
    }

    private readonly AnalysisResultSelectionService _analysisSelection;

    /// <summary>
    /// The level node decides for itself, given the set of room id values that have calculation
    /// results.
    /// </summary>
    private bool IsLevelWithResults(ComposerLevelNode l) =>
        l.HasAnalysisResults(_analysisSelection.RoomsWithCalculationResults);

    /// <summary>
    /// A room with a null RoomId never matches; otherwise its numeric id value must be in the
    /// result set.
    /// </summary>
    private bool IsRoomWithResults(ComposerRoomNode r) =>
        r.RoomId != null &&
        _analysisSelection.RoomsWithCalculationResults.Contains(RevitIdHelper.GetRevitIdValue(r.RoomId));

    private bool _suppressAnalysisRebind;

    /// <summary>
    /// This and `_suppressAnalysisRebind_prop` both wrap `_suppressAnalysisRebind`, so setting
    /// either changes what the other returns.
    /// </summary>
    private bool _suppressAnalysisRebind_int
    {
        get => _suppressAnalysisRebind;
        set => _suppressAnalysisRebind = value;
    }

    /// <summary>
    /// Only Level items qualify, and their level node id must equal the selected level id.
    /// </summary>
    private bool _isLevelSelection(AnalysisComboItem i) =>
        i.Kind == AnalysisComboItemKind.Level && i.LevelNode?.LevelId == _analysisSelection.SelectedLevelId;

    private bool _isRoomSelection(AnalysisComboItem i) =>
        i.Kind == AnalysisComboItemKind.Room && i.Room?.RoomId == _analysisSelection.SelectedRoom.RoomId;

    private bool _suppressAnalysisRebind_prop
    {
        get => _suppressAnalysisRebind;
        set => _suppressAnalysisRebind = value;
    }

    private bool _suppressSceneChange;

    private bool _suppressSceneChange_int
    {
        get => _suppressSceneChange;
        set => _suppressSceneChange = value;
    }

    private bool _matchesLevelScene(ComposerLevelNode l) =>
        l.LevelId == _analysisSelection.SelectedLevelId;

    /// <summary>
    /// Same test as IsRoomWithResults: a room matches the scene when it has results, not when it is
    /// the selected room.
    /// </summary>
    private bool _matchesRoomScene(ComposerRoomNode r) =>
        r.RoomId != null &&
        _analysisSelection.RoomsWithCalculationResults.Contains(RevitIdHelper.GetRevitIdValue(r.RoomId));

    /// <summary>
    /// Skips separators, the "Auto" and "Ceiling" entries and valueless options, then matches
    /// within 0.01, e.g. 2.705 matches a stored 2.7 (diff 0.005) but 2.72 does not;
    /// `_userCeilingChoiceValue` must hold a value.
    /// </summary>
    private bool _matchesCeilingUserValue(CeilingElevOption o) =>
        !o.IsSeparator && o.Label != "Auto" && o.Label != "Ceiling" && o.Value.HasValue &&
        Math.Abs(o.Value.Value - _userCeilingChoiceValue.Value) < 0.01;

    /// <summary>
    /// Same rule for floors, skipping "Auto" and "Floor" and comparing against the stored floor
    /// choice.
    /// </summary>
    private bool _matchesFloorUserValue(CeilingElevOption o) =>
        !o.IsSeparator && o.Label != "Auto" && o.Label != "Floor" && o.Value.HasValue &&
        Math.Abs(o.Value.Value - _userFloorChoiceValue.Value) < 0.01;

    /// <summary>
    /// The level name serves as both header and command parameter, so FilterToLevelCommand receives
    /// the name rather than the node.
    /// </summary>
    private ProjectMenuEntry _createLevelMenuEntry(ComposerLevelNode n) => new()
    {
        Header = n.Name,
        Command = FilterToLevelCommand,
        CommandParameter = n.Name
    };

    /// <summary>
    /// Ignores every property except SelectedView, which refreshes the views menu's checked marks.
    /// </summary>
    private void _onSelectedViewChanged(object? recipient, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectedView))
            UpdateViewsMenuCheckedState();
    }

    private bool IsBoundsUpdateSuppressedDuringTreeRebuild() => _suppressBoundsUpdateDuringTreeRebuild;

    /// <summary>
    /// Returns a new color with RGB 14, 142, 207 on each access.
    /// </summary>
    private static System.Windows.Media.Color DefaultLuminaireSymbolColor => System.Windows.Media.Color.FromRgb(0x0E, 0x8E, 0xCF);
}
#endregion
