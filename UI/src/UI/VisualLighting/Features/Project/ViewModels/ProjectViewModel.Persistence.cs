/*
 * Stores view-model selection and section-box state on Revit 3D views. Each method first checks
 * its view id, then runs on the Revit side through _revit.RunAsync, resolves the id to a
 * non-template View3D, and writes inside a conditional transaction.
 * PersistWorkingViewSceneStateAsync also replaces _viewService.CurrentSceneState, and
 * PersistSceneStateForDocumentAsync reads that cached state back as its source of room and level
 * ids. The original section box is written only once per view.
 */
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Warp.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Import.Application;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        private async Task PersistSceneStateForDocumentAsync(long viewId)
        {
            // A negative id means there is no view to write to, and nothing is saved until a
            // design area has been applied.
            if (viewId < 0 || !HasAppliedDesignArea)
                return;

            DocumentStorage.WorkingViewSceneState sceneState = _viewService.CurrentSceneState;
            // Both lists are copied before the Revit callback runs. A null scene state, or null id
            // lists, give empty lists rather than an early return.
            System.Collections.Generic.List<long> roomIds = sceneState?.RoomIds?.ToList() ?? new System.Collections.Generic.List<long>();
            System.Collections.Generic.List<long> levelIds = sceneState?.LevelIds?.ToList() ?? new System.Collections.Generic.List<long>();
            string mode = SelectionKindFor(roomIds, levelIds);

            await _revit.RunAsync(app =>
            {
                Document doc = app.ActiveUIDocument?.Document;
                Element element = doc?.GetElement(RevitIdHelper.FromLong(viewId));
                // An id that no longer resolves, a non-3D element or a view template all fail this
                // pattern and end the call without writing.
                if (element is not View3D view3D || view3D.IsTemplate)
                    return;

                // The source view id is written as -1, and the analysis key and display mode as
                // null. This save records only the room and level selection, its kind, and the
                // floor and ceiling choices.
                RevitTransaction.RunConditional(doc, "Save Design Area Selection",
                    () => DocumentStorage.StoreWorkingViewSceneStateOnView(
                        view3D, -1,
                        roomIds, levelIds, mode, null,
                        null,
                        _userFloorChoiceIsAuto, _userFloorChoiceValue,
                        _userCeilingChoiceIsAuto, _userCeilingChoiceValue),
                    _logger);
            });
        }
        private async Task PersistOriginalSectionBoxForDocumentAsync(long viewId)
        {
            OriginalSectionBoxState original = _viewService.OriginalSectionBox;
            if (viewId < 0 || original?.Bounds == null)
                return;

            // The bounds are cloned on the calling side, before the callback is queued, and only
            // the clone is stored.
            BoundingBoxXYZ clonedBounds = ViewBoundsComposer.CloneBoundingBox(original.Bounds);
            await _revit.RunAsync(app =>
            {
                Document doc = app.ActiveUIDocument?.Document;
                Element element = doc?.GetElement(RevitIdHelper.FromLong(viewId));
                if (element is not View3D view3D || view3D.IsTemplate)
                    return;

                // If the view already holds an original box, it is kept. Later calls cannot
                // replace the first capture.
                if (DocumentStorage.RetrieveOriginalSectionBoxFromView(view3D) != null)
                    return;

                RevitTransaction.RunConditional(doc, "Capture Original Section Box",
                    () => DocumentStorage.StoreOriginalSectionBoxOnView(
                        view3D,
                        clonedBounds,
                        original.WasActive),
                    _logger);
            });
        }

        private async Task PersistWorkingViewSceneStateAsync(
            IReadOnlyList<long> roomIds,
            IReadOnlyList<long> levelIds,
            string selectionKind,
            BoundingBoxXYZ sectionBox,
            bool sectionBoxActive)
        {
            // A box is kept only when it is active and present. For example, sectionBoxActive true
            // with a null box stores a null box and false.
            bool hasSectionBox = sectionBoxActive && sectionBox != null;
            // A null selectionKind becomes an empty string, and the analysis result key is always
            // stored as an empty string here.
            DocumentStorage.WorkingViewSceneState storedState = new DocumentStorage.WorkingViewSceneState(
                GetWorkingViewSourceId(),
                roomIds,
                levelIds,
                selectionKind ?? string.Empty,
                string.Empty,
                AnalysisDisplayMode,
                hasSectionBox ? ViewBoundsComposer.CloneBoundingBox(sectionBox) : null,
                hasSectionBox,
                _userFloorChoiceIsAuto,
                _userFloorChoiceValue,
                _userCeilingChoiceIsAuto,
                _userCeilingChoiceValue);

            // The cached state is updated even when there is no session working view, so in-memory
            // state stays current without a Revit write.
            _viewService.CurrentSceneState = storedState;

            long sessionViewId = _viewService.SessionWorkingViewId;
            if (sessionViewId < 0)
                return;

            await _revit.RunAsync(app =>
            {
                Document doc = app.ActiveUIDocument?.Document;
                Element element = doc?.GetElement(RevitIdHelper.FromLong(sessionViewId));
                if (element is not View3D view3D || view3D.IsTemplate)
                    return;

                // The section box stays only in the cached state. This write carries the source
                // id, the ids, the kind, the analysis fields and the floor and ceiling choices.
                RevitTransaction.RunConditional(doc, "Save Working View Scene State", () =>
                    DocumentStorage.StoreWorkingViewSceneStateOnView(
                        view3D,
                        storedState.SourceViewId,
                        storedState.RoomIds,
                        storedState.LevelIds,
                        storedState.SelectionKind,
                        storedState.AnalysisResultKey,
                        storedState.AnalysisDisplayMode,
                        storedState.FloorChoiceIsAuto,
                        storedState.FloorChoiceValue,
                        storedState.CeilingChoiceIsAuto,
                        storedState.CeilingChoiceValue),
                    _logger);
            });
        }
    }
}
