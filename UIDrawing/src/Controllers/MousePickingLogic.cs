/*
 * Turns WinForms mouse and key events over a RenderWindow into selection, camera, focus-mode and
 * tool input for a BaseDesignerViewModel. In Selecting or EditGeometry mode, a left press records
 * the press position and a possible drag-move target. MouseMove then decides between a fence
 * selection and a drag-move, and MouseUp applies either the window selection or a click-cycle pick
 * that steps through the model's selection options for the stack of hits under the cursor. In
 * other modes, presses and releases become PointSelected calls and moves rebuild the preview
 * scene. A double-click on a block insert enters a focus mode in which clicks pick sub-entities of
 * that one instance, and click-cycle fields are reset whenever UpdateSelectionEvent reports a
 * selection change not made here.
 */
using DomainData.DrawingEntity;
using Display;
using Display.Math;
using Display.Math.Algebra;
using Display.Picking;
using Display.UI;
using DomainLogic.DesignCommands;
using System.Collections.Concurrent;
using UIDrawing.BaseDesigner;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace UIDrawing.Controllers
{
    /// <summary>
    /// Must be disposed to unsubscribe from the view model's UpdateSelectionEvent, which the
    /// constructor subscribes to.
    /// </summary>
    class MousePickingLogic : IMouseLogic, IDisposable
    {
        private readonly RenderWindow renderWindow;
        private readonly BaseDesignerViewModel model;
        private readonly DynamicCamera camera;
        /// <summary>
        /// Set false while in focus mode and true again on leaving it; when false, MouseDown
        /// records no windowStart, so neither a fence selection nor a drag-move can begin.
        /// </summary>
        public bool allowWindowSelect { get; set; } = true;
        /// <summary>
        /// Display ids of sub-entities picked inside the focused block instance; being a set,
        /// picking the same sub-entity twice keeps one entry.
        /// </summary>
        HashSet<uint> subIds = new HashSet<uint>();

        // ── Click-cycle state ─────────────────────────────────────────────────
        // Tracks the raw hit-stack from the last pick so the cycling index is
        // only reset when the hit changes meaningfully (new location / new stack).
        private int pickCycleIndex = 0;
        /// <summary>
        /// Raw depth-sorted hit list of the last left click, before selectable filtering, compared
        /// element by element with the next click's hits to decide whether the cycle continues.
        /// </summary>
        private List<uint>? lastPickStack;
        /// <summary>
        /// Option index removed by the last Shift click; the next Shift click on the same stack
        /// restores that option before removing another, so repeated Shift clicks move the removal
        /// along the options instead of emptying the selection.
        /// </summary>
        private int? lastShiftRemovedIndex;
        /// <summary>
        /// Option index added by the last plain click; the next plain click on the same stack takes
        /// it back out first, so repeated clicks swap the added option rather than piling options
        /// up.
        /// </summary>
        private int? lastAddIndex;
        /// <summary>
        /// Selection produced by the last click-cycle step, used as the base of the next step in
        /// place of model.SelectedEntities; null whenever the selection was replaced by any other
        /// path.
        /// </summary>
        private List<Guid>? accumulatedClickCycleScope;
        private bool mutatingSelectionInternally;

        /// <summary>
        /// Leaves accumulatedClickCycleScope untouched; callers that start from a fresh selection
        /// set it to null themselves.
        /// </summary>
        private void ResetClickCycleState()
        {
            pickCycleIndex = 0;
            lastPickStack = null;
            lastShiftRemovedIndex = null;
            lastAddIndex = null;
        }

        /// <summary>
        /// Runs a change to model.SelectedEntities with mutatingSelectionInternally set, so a
        /// selection-change notification raised during it does not reset the click-cycle state; the
        /// finally clears the flag even when the change throws.
        /// </summary>
        private void MutateSelection(Action mutate)
        {
            mutatingSelectionInternally = true;
            try
            {
                mutate();
            }
            finally
            {
                mutatingSelectionInternally = false;
            }
        }

        /// <summary>
        /// A selection change not made through MutateSelection discards the cycle base and cursor,
        /// so the next click starts again from the model's current selection.
        /// </summary>
        private void OnSelectedEntitiesChangedExternally(object? sender, EventArgs e)
        {
            if (mutatingSelectionInternally)
                return;

            accumulatedClickCycleScope = null;
            ResetClickCycleState();
        }

        public MousePickingLogic(RenderWindow renderWindow, BaseDesignerViewModel model, DynamicCamera camera)
        {
            this.renderWindow = renderWindow;
            this.model = model;
            this.camera = camera;
            this.model.UpdateSelectionEvent += OnSelectedEntitiesChangedExternally;
        }

        public void Dispose()
        {
            model.UpdateSelectionEvent -= OnSelectedEntitiesChangedExternally;
        }

        /// <summary>
        /// Switching from true to false clears the hover highlight left by MouseMove; every other
        /// transition only stores the value.
        /// </summary>
        public bool ShowHighlights { get => _showHightLights;
            set
            {
                if (_showHightLights == true && value == false)
                {
                    renderWindow.Scene.HighLight_Clear();
                }
                _showHightLights = value;
            }
        }

        public Display.Math.Vector2? windowStart;
        public bool windowSelection;
        private bool _showHightLights;
        private bool inFocusMode;
        private uint inFocusInstanceId;
        internal event EventHandler<System.Windows.Forms.Cursor>? CursorChangeRequested;
        /// <summary>
        /// Fence direction: Left when the cursor is to the right of the press point, Right
        /// otherwise. MouseMove sets it and MouseUp reuses it for the final window pick, so the
        /// drawn fence and the pick agree.
        /// </summary>
        private WindowMode FenceWindow = WindowMode.Left;
        /// <summary>
        /// Only the right button is handled; in Selecting mode it first clears the model, cycle and
        /// scene selection, then in every mode passes the click to the model and leaves focus mode.
        /// </summary>
        public void MouseClick(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                if(model.InputMode == InputMode.Selecting)
                {
                    MutateSelection(() =>
                    {
                        model.SelectedEntities.Clear();
                    });
                    accumulatedClickCycleScope = null;
                    ResetClickCycleState();
                    renderWindow.Scene.Selected_Clear();
                    renderWindow.Draw();
                }
                model.RightClick();

                LeaveFocusMode();

            }
        }



        /// <summary>
        /// A left double-click on a block insert, when the model supports focus mode, isolates that
        /// instance for sub-entity picking; a double-click on anything else leaves focus mode and
        /// lets the model activate the hit entity.
        /// </summary>
        public void MouseDoubleClick(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                var hits = renderWindow.Picking.GetEntityIds_DepthSorted(e.X, e.Y);
                if (hits != null && hits.Count > 0)
                {
                    var hitID = model.GetObjectID(hits[0]);

                    if (model.SupportsFocusMode && model.IsBlockInsert(hitID))
                    {
                        // ── Block-insert focus mode ───────────────────────────────
                        LeaveFocusMode();
                        // Window selection stays off while focused, because left clicks then pick
                        // sub-entities of the instance; the LeaveFocusMode call above first drops
                        // any earlier instance's sub-selection.
                        allowWindowSelect = false;

                        // Visually fade out the top-level selection highlight while
                        // the sub-entity picking mode is active.
                        renderWindow.Scene.Selected_Clear();

                        // dim non-focused entities toggle
                        renderWindow.View.DisplayMode_Focus = true;

                        renderWindow.Scene.Focus_Add(hits[0]);

                        inFocusMode = true;
                        // The raw display id, not the model Guid, is kept because MouseUp passes
                        // it to From_Instance_DepthSorted and the scene's sub-entity calls.
                        inFocusInstanceId = hits[0];
                        // Reset the selection
                        MutateSelection(() =>
                        {
                            model.SelectedEntities.Clear();
                        });
                        accumulatedClickCycleScope = null;
                        ResetClickCycleState();
                        renderWindow.Draw();
                    }
                    else
                    {
                        LeaveFocusMode();

                        // Fall through to normal entity activation
                        if (model.TryEntityDoubleClick(hitID))
                        {
                            // The top-level selection highlight is cleared only when the model
                            // reports it handled the double-click.
                            renderWindow.Scene.Selected_Clear();
                        }
                    }
                }
                else
                {
                    // nothing hit, so leave focus mode
                    LeaveFocusMode();
                }
            }
        }

        /// <summary>
        /// Does nothing unless focus mode is on; otherwise it undoes the display changes made on
        /// entering, clears the sub-entity picks both here and in the model, redraws and re-enables
        /// window selection.
        /// </summary>
        private void LeaveFocusMode()
        {
            if (inFocusMode)
            {
                inFocusMode = false;
                renderWindow.View.DisplayMode_Focus = false;
                renderWindow.Scene.Focus_Clear();
                subIds.Clear();
                model.SetSubEntitySelection(null, Array.Empty<uint>());
                renderWindow.Draw();
                allowWindowSelect = true;
            }
        }

        /// <summary>
        /// True when the left button press was routed to the active tool or editor as a point.
        /// Suppresses normal selection on MouseUp.
        /// </summary>
        private bool downWasForBasepoint = false;

        /// <summary>Entity captured at MouseDown for potential drag-move.</summary>
        private System.Guid? dragMoveEntityId = null;

        /// <summary>World position at MouseDown, converted to XYZ for model.StartDragMove.</summary>
        private DomainData.DrawingEntity.XYZ? dragBasepointWorld = null;

        /// <summary>True while a drag-move interaction is actively in progress.</summary>
        private bool isDragMoveActive = false;

        /// <summary>
        /// A left press outside the selection modes sends the point to the model with the final
        /// flag true and marks downWasForBasepoint; in a selection mode it records the press
        /// position and, outside focus mode, a drag-move candidate. A middle press sets the camera
        /// orbit point.
        /// </summary>
        public void MouseDown(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (!InSelectionMode())
                {
                    // Drawing or Edit mode active — route to active tool/editor widget point selection.
                    var coords = GetMouseWorldCoords(e.X, e.Y);
                    model?.PointSelected(coords.point, coords.rayOrigin, coords.rayDirection, coords.pixelPercent, true);
                    downWasForBasepoint = true;
                }
                else
                {
                    downWasForBasepoint = false;

                    // Check if we hit a draggable object first
                    var hits = renderWindow.Picking.GetEntityIds_DepthSorted(e.X, e.Y);
                    // No drag candidate is captured in focus mode, so presses there can only
                    // become clicks.
                    if (hits != null && hits.Count > 0 && !inFocusMode)
                    {
                        var hitID = model.GetObjectID(hits[0]);
                        if (hitID != null && model.IsDragMovable(hitID))
                        {
                            // Entity supports drag-move: capture it for potential drag
                            dragMoveEntityId = hitID;
                            var coords = GetMouseWorldCoords(e.X, e.Y);
                            // The drag basepoint is the cursor projected onto the camera focus
                            // plane, not the point on the hit surface.
                            dragBasepointWorld = Converters.DisplayToXYZ(coords.point);
                            // Fall through to allow window selection if drag doesn't initiate.
                        }
                    }

                    // windowStart also serves as the press position for drag-move detection in
                    // MouseMove, so a drag-move can only begin when it is set here.
                    if (allowWindowSelect && !windowSelection)
                    {
                        windowStart = new Display.Math.Vector2(e.X, e.Y);
                    }
                }

            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Middle)
            {
                // The orbit centre falls back from the model surface under the cursor, to where
                // the ray meets the camera clipping box, to none.
                var coords = GetMouseWorldCoords(e.X, e.Y);
                var orbitHit = model.GetModelHitPoint(coords.rayOrigin, coords.rayDirection, renderWindow.Picking.GetEntityIds(e.X, e.Y));
                if (orbitHit.HasValue)
                {
                    camera.SetOrbitPoint(Converters.XYZToDisplay(orbitHit.Value));
                }
                else if (camera.ClippingBounds != null && camera.ClippingBounds.TryHitBox(Converters.DisplayToXYZ(coords.rayOrigin), Converters.DisplayToXYZ(coords.rayDirection), out var boxOrbitPoint))
                {
                    camera.SetOrbitPoint(Converters.XYZToDisplay(boxOrbitPoint));
                }
                else
                {
                    camera.SetOrbitPoint(null);
                }
            }
        }

        /// <summary>
        /// Last preview inputs, replayed by MouseWheel and KeyDown to rebuild the preview without a
        /// new mouse position.
        /// </summary>
        PickInfo? previousProjectedPoint;
        List<uint>? previousIds;
        /// <summary>
        /// Replaces the model-space preview and the screen-space UI overlay with the model's
        /// preview for this cursor, redraws, then sets the camera drawing bounds to the model's
        /// drawing-plus-preview extents.
        /// </summary>
        public void GetPreivew(PickInfo projectedPoint, List<System.UInt32>? ids)
        {
            previousProjectedPoint = projectedPoint;
            previousIds = ids;
            var previewList = model.GetPreviewEntities(projectedPoint.point, projectedPoint.rayOrigin, projectedPoint.rayDirection, ids, projectedPoint.pixelPercent);
            renderWindow.Scene.Preview_Clear();
        foreach (var item in previewList.Model)
            {
                this.renderWindow.Scene.Preview_Add(item);
            }

            renderWindow.Scene.Ui_Clear();
            foreach (var item in previewList.Screen)
            {
                renderWindow.Scene.Ui_Add(item);
            }
            renderWindow.Draw();
            camera.DrawingBounds = model.DrawingAndPreviewExtents;
        }

        public void MouseMove(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            camera.ModelZoomPoint = null; // clear model zoom point on move, so window radius zoom still functions over the model
            var coords = GetMouseWorldCoords(e.X, e.Y);
            // Mouse coordinates reach the model on every move in every mode, before the mode
            // check.
            model.MouseCoordinates = Converters.DisplayToXYZ(coords.point);
            if (!InSelectionMode())
            {
                // Such as has a tool or peice of geometry selected. Any 'highlighting' must come from the target being edited/created etc
                // but it should be assumed any mousemove will get another point while the object is alive, can input the previously selected point rather than the current
                // however for now should have logic ending interactions, so previous point can be the current cursor position
                if (model != null && model.InputMode == InputMode.GeometryInteraction)
                {
                    var ids = renderWindow.Picking.GetEntityIds_DepthSorted(e.X, e.Y);
                    GetPreivew(coords, ids);
                }
                return;
            }

            // The hover highlight uses the unsorted id list and is redrawn on every move while
            // enabled, whatever buttons are held.
            if(ShowHighlights == true)
            {
                var ids = renderWindow.Picking.GetEntityIds(e.X, e.Y);
                renderWindow.Scene.HighLight_Clear();
                renderWindow.Scene.HighLight_Add(ids);

                renderWindow.Draw();
            }

            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (windowSelection && windowStart.HasValue)
                {
                    // Example: with the press at X=200, a cursor at X=350 gives Left and a cursor
                    // at X=120 gives Right.
                    FenceWindow = windowStart.Value.X < e.X ? WindowMode.Left : WindowMode.Right;
                    renderWindow.SelectionWindow(windowStart.Value, new Display.Math.Vector2(e.X, e.Y), FenceWindow);
                }
                else
                {
                    // Check if we should initiate a drag-move
                    if (dragMoveEntityId.HasValue && dragBasepointWorld.HasValue && windowStart.HasValue)
                    {
                        const double dragThreshold = 10.0; // pixels
                        var dx = Math.Abs(e.X - windowStart.Value.X);
                        var dy = Math.Abs(e.Y - windowStart.Value.Y);

                        // The threshold is per axis and either axis suffices: from a press at
                        // (100,100), a cursor at (111,102) gives dx=11 and starts the drag.
                        if (dx > dragThreshold || dy > dragThreshold)
                        {
                            // Drag movement detected on a moveable entity — initiate drag
                            var capturedId  = dragMoveEntityId.Value;
                            var capturedBP  = dragBasepointWorld.Value;

                            dragMoveEntityId = null;
                            dragBasepointWorld = null;
                            // Clearing the candidate and windowStart leaves neither branch able to
                            // run again during this press, so the drag starts only once.
                            windowStart = null;  // cancel window selection

                            isDragMoveActive = true;
                            CursorChangeRequested?.Invoke(this, System.Windows.Forms.Cursors.SizeAll);

                            model.StartDragMove(capturedId, capturedBP);
                        }
                    }
                    else if (!windowSelection && windowStart.HasValue) // Not selecting a window.. dont care about it, dont fiddle.. start again
                    {
                        // Unlike the drag test, both axes must exceed 10 pixels: from (100,100) a
                        // move to (115,105) starts no fence but (115,115) does. A windowStart
                        // equal to the default vector never starts one, and Alt suppresses it.
                        if (!Equals(windowStart.Value, default(Display.Math.Vector2)) && Math.Abs(e.X - windowStart.Value.X) > 10 && Math.Abs(e.Y - windowStart.Value.Y) > 10 && allowWindowSelect == true && model.AltIsPressed == false)
                        {
                            windowSelection = true;
                        }
                    }
                }
                renderWindow.Draw();
            }
        }

        /// <summary>
        /// Clears the drag state first, then handles in order: tool point completion outside
        /// selection modes, a press already consumed as a tool point, a finished fence selection,
        /// and finally a left click without Alt as either a focus-mode sub-entity pick or a
        /// click-cycle pick.
        /// </summary>
        public void MouseUp(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Clear drag-move state unconditionally on every MouseUp
            dragMoveEntityId   = null;
            dragBasepointWorld = null;

            // The flag is read before clearing so the cursor is restored, and the tool point flag
            // chosen, only for a release that ends a drag-move.
            bool wasDragMove = isDragMoveActive;
            isDragMoveActive = false;
            if (wasDragMove)
                CursorChangeRequested?.Invoke(this, System.Windows.Forms.Cursors.Default);

            if (!InSelectionMode())
            {
                // Completing a point in an interactive tool/editor widget workflow.
                if (e.Button == System.Windows.Forms.MouseButtons.Left && model.InputMode == InputMode.GeometryInteraction)
                {
                    var coords = GetMouseWorldCoords(e.X, e.Y);
                    if (wasDragMove)
                    {
                        // Drag-move completing — pass uiOnly:true so the click/tool state machine is not altered
                        model?.PointSelected(coords.point, coords.rayOrigin, coords.rayDirection, coords.pixelPercent, true);
                    }
                    else
                    {
                        model?.PointSelected(coords.point, coords.rayOrigin, coords.rayDirection, coords.pixelPercent, false);
                    }
                }
                return;
            }

            // Reached when the press went to a tool but the input mode is a selection mode again
            // by release time; the release is swallowed so it does not also select.
            if (downWasForBasepoint)
            {
                downWasForBasepoint = false;
                return;
            }
            // Starts from the current selection and, for each windowed entity with a model id,
            // removes it when Shift is held or adds it otherwise; the model then processes the set
            // before it replaces the selection. Without a windowStart the selection is unchanged,
            // but the fence display and highlight are still refreshed.
            if (windowSelection)
            {
                windowSelection = false;
                // The dictionary serves as a set of Guids; its byte values carry nothing.
                var selectedSet = new ConcurrentDictionary<Guid, byte>();
                foreach (var selection in model.SelectedEntities)
                {
                    selectedSet.TryAdd(selection, 0);
                }

                if (windowStart != null)
                {
                    var selections = renderWindow.Picking.GetEntityIds_Window_2(windowStart.Value, new Display.Math.Vector2(e.X, e.Y), FenceWindow);
                    foreach (var item in selections)
                    {
                        var id = model.GetObjectID(item);
                        if (id != null)
                        {
                            if (model.ShiftIsPressed == true)
                            {
                                selectedSet.TryRemove(id.Value, out _);
                            }
                            else
                            {
                                selectedSet.TryAdd(id.Value, 0);
                            }
                        }
                    }
                    var finalSelection = model.ProcessWindowSelection(selectedSet.Keys);
                    MutateSelection(() =>
                    {
                        model.SelectedEntities.ResetList(finalSelection, true);
                    });
                    selectedSet.Clear();
                    accumulatedClickCycleScope = null;
                    ResetClickCycleState();
                }

                renderWindow.SetSelectionWindowDisplay(false);

                // Update visuals
                renderWindow.Scene.Selected_Clear();
                renderWindow.Scene.Selected_Add(model.GetSelectedDisplayIDs());
                renderWindow.Draw();
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left && !model.AltIsPressed)
            {
                // ── Focus-mode sub-entity picking ──────────────────────────
                if (inFocusMode)
                {
                    // Picks only within the focused instance. The first hit is removed from the
                    // sub-entity set when Shift is held and added otherwise, and the scene
                    // highlight is rebuilt from the whole set each time.
                    var hits = renderWindow.Picking.From_Instance_DepthSorted(inFocusInstanceId, e.X, e.Y);
                    if (hits != null && hits.Count > 0)
                    {
                        // Exact comparison, so Shift combined with Ctrl or Alt counts as an add.
                        if (WpfKeyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift)
                        {
                            subIds.Remove(hits[0]);
                        }
                        else
                        {
                            subIds.Add(hits[0]);
                        }
                            
                        renderWindow.Scene.Selected_Clear();
                        foreach (var item in subIds)
                        {
                            renderWindow.Scene.Selected_Add_SubEntity(inFocusInstanceId, item);
                        }
                            
                        model.SetSubEntitySelection(inFocusInstanceId, subIds.ToArray());
                        renderWindow.Draw();
                    }
                }
                else
                {
                    var hits = renderWindow.Picking.GetEntityIds_DepthSorted(e.X, e.Y);

                    if (hits != null && hits.Count > 0)
                    {
                        // Keep the REAL hit stack unchanged for staleness detection.
                        // The filtered list (selectable only) is used for selection logic.
                        var selectableHits = model.FilterSelectableDisplayIds(hits);
                        // The raw stack is still recorded on these early exits, so the next click
                        // compares against what was actually under the cursor.
                        if (selectableHits.Count == 0)
                        {
                            lastPickStack = hits;
                            return;
                        }

                        // 1. Map uints to Guids
                        var idList = selectableHits
                            .Select(id => model.GetObjectID(id))
                            .OfType<Guid>() // Filter out nulls
                            .ToList();

                        if (idList.Count == 0) { lastPickStack = hits; return; }

                        // Each option is a group of Guids that one click adds or removes as a
                        // whole; the cycle steps through these groups in order.
                        var selectionOptions = model.BuildCanvasClickCycleSelections(idList);
                        if (selectionOptions.Count == 0) { lastPickStack = hits; return; }

                        bool shiftHeld    = WpfKeyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift;

                        // Detect a new hit: reset cycling when nothing is selected
                        // or when the hit stack changed.
                        bool isNewHit = model.SelectedEntities.Count == 0
                                     || lastPickStack == null
                                     || !hits.SequenceEqual(lastPickStack);

                        // A new hit restarts the cursor at the first option and forgets the last
                        // add or removal, so nothing is undone. The accumulated base is kept, so
                        // clicking a different stack adds to what earlier cycles built.
                        if (isNewHit)
                        {
                            pickCycleIndex = 0;
                            lastShiftRemovedIndex = null;
                            lastAddIndex = null;
                        }

                        // The cursor wraps to 0 once it has passed the last option or the option
                        // count shrank. Example with options [A],[B] and selection {A,B}: the
                        // first Shift click removes A; the next on the same stack restores A,
                        // finds [B] fully selected and removes it, leaving {A}. If no option is
                        // wholly selected, nothing is removed but the cursor still advances.
                        if (shiftHeld)
                        {
                            // ── Subtract: remove the next selection option ───
                            if (pickCycleIndex >= selectionOptions.Count)
                                pickCycleIndex = 0;

                            // A copy is taken so the edits touch neither
                            // accumulatedClickCycleScope nor the model's list before ResetList.
                            var pending = (accumulatedClickCycleScope ?? model.SelectedEntities.ToList()).ToList();

                            if (!isNewHit && lastShiftRemovedIndex.HasValue)
                            {
                                foreach (var restoreItem in selectionOptions[lastShiftRemovedIndex.Value])
                                {
                                    if (!pending.Contains(restoreItem))
                                        pending.Add(restoreItem);
                                }
                            }

                            int? removedIndex = null;
                            // The search starts at the cursor and wraps once around all options,
                            // taking the first option whose members are all in pending.
                            for (int attempt = 0; attempt < selectionOptions.Count; attempt++)
                            {
                                int candidateIndex = (pickCycleIndex + attempt) % selectionOptions.Count;
                                if (selectionOptions[candidateIndex].All(pending.Contains))
                                {
                                    removedIndex = candidateIndex;
                                    break;
                                }
                            }

                            if (removedIndex.HasValue)
                            {
                                foreach (var removeItem in selectionOptions[removedIndex.Value])
                                    pending.Remove(removeItem);
                                pickCycleIndex = removedIndex.Value;
                            }

                            lastShiftRemovedIndex = removedIndex;
                            // The model receives the final list before it becomes the selection;
                            // MutateSelection keeps the resulting notification from resetting this
                            // cycle.
                            model.OnCanvasClickCycleSelectionApplied(pending);
                            MutateSelection(() =>
                            {
                                model.SelectedEntities.ResetList(pending, true);
                            });
                            accumulatedClickCycleScope = pending;
                        }
                        else
                        {
                            // ── Add: pick the next selection option ──────────
                            if (pickCycleIndex >= selectionOptions.Count)
                                pickCycleIndex = 0;

                            // Example with options [A],[B],[C] and an empty selection: repeated
                            // clicks on the same stack give {A}, then {B} (A taken back out
                            // first), then {C}, then {A} again once the cursor wraps to 0. Options
                            // already wholly in pending are skipped.
                            var pending = (accumulatedClickCycleScope ?? model.SelectedEntities.ToList()).ToList();

                            if (!isNewHit && lastAddIndex.HasValue)
                            {
                                foreach (var removeItem in selectionOptions[lastAddIndex.Value])
                                    pending.Remove(removeItem);
                            }

                            int? addedIndex = null;
                            for (int attempt = 0; attempt < selectionOptions.Count; attempt++)
                            {
                                int candidateIndex = (pickCycleIndex + attempt) % selectionOptions.Count;
                                if (!selectionOptions[candidateIndex].All(pending.Contains))
                                {
                                    addedIndex = candidateIndex;
                                    break;
                                }
                            }

                            if (addedIndex.HasValue)
                            {
                                foreach (var addItem in selectionOptions[addedIndex.Value])
                                {
                                    if (!pending.Contains(addItem))
                                        pending.Add(addItem);
                                }
                                pickCycleIndex = addedIndex.Value;   // land on the newly added option
                            }

                            // Stays null when every option was already fully selected, so the next
                            // click on this stack undoes nothing.
                            lastAddIndex = addedIndex;
                            model.OnCanvasClickCycleSelectionApplied(pending);
                            MutateSelection(() =>
                            {
                                model.SelectedEntities.ResetList(pending, true);
                            });
                            accumulatedClickCycleScope = pending;
                        }

                        // Advance to the next option for the following click
                        pickCycleIndex++;

                        // Update visuals
                        renderWindow.Scene.Selected_Clear();
                        // The highlight is rebuilt from the model's display ids rather than from
                        // pending, so it follows the model's selection after ResetList.
                        renderWindow.Scene.Selected_Add(model.GetSelectedDisplayIDs());
                        renderWindow.Draw();
                    }
                    // The unfiltered stack is stored so the next comparison is made against the
                    // same kind of list that GetEntityIds_DepthSorted returns.
                    lastPickStack = hits;
                }
            }
            windowStart = null;
        }

        /// <summary>
        /// The zoom anchor is computed only when none is set; MouseMove clears it, so a run of
        /// wheel ticks without moving reuses the first anchor, and it stays null when the ray hits
        /// no model. In GeometryInteraction the cached preview is rebuilt afterwards.
        /// </summary>
        public void MouseWheel(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (camera.ModelZoomPoint == null)
            {
                var coords = GetMouseWorldCoords(e.X, e.Y);
                var zoomAnchor = model.GetModelHitPoint(coords.rayOrigin, coords.rayDirection, renderWindow.Picking.GetEntityIds(e.X, e.Y));

                if (zoomAnchor.HasValue)
                {
                    camera.ModelZoomPoint = Converters.XYZToDisplay(zoomAnchor.Value);
                }
                else
                {
                    camera.ModelZoomPoint = null;
                }
            }
            
            if (model != null && model.InputMode == InputMode.GeometryInteraction && previousProjectedPoint != null)
            {
                GetPreivew(previousProjectedPoint, previousIds);
            }
        }

        /// <summary>
        /// EditGeometry counts as a selection mode, so picking and fence selection work there;
        /// GeometryInteraction and every other mode route the mouse to tool points.
        /// </summary>
        private bool InSelectionMode()
        {
            return model.InputMode == InputMode.Selecting || model.InputMode == InputMode.EditGeometry;
        }

        /// <summary>
        /// Casts the pixel's ray and intersects it with the plane through the camera focus point
        /// with the focus-plane normal. It returns that point together with the ray values and the
        /// pixel's position as a fraction of the screen, with Y flipped so it grows upward from the
        /// bottom edge. An empty PickInfo is returned when renderWindow or camera is null.
        /// </summary>
        PickInfo GetMouseWorldCoords(int x, int y)
        {
            var start = new Display.Math.Vector3();
            var end = new Display.Math.Vector3();
            if (renderWindow == null || camera == null)
            {
                return new PickInfo();
            }
            renderWindow.PixelLocationTo3DRay(x, y, ref start, ref end);
            Display.Math.Vector3 projectedPoint = new Display.Math.Vector3();
            Display.Math.Project.Point2Plane(start, end, camera.FocusPoint, camera.FocusPlaneNormal, out projectedPoint);

            return new PickInfo() { point = projectedPoint, rayDirection = end, rayOrigin = start, pixelPercent = new Display.Math.Vector2(x / camera.ScreenSize.X, (camera.ScreenSize.Y - y) / camera.ScreenSize.Y) };
        }

        /// <summary>
        /// If another handler already marked the key handled, the preview is rebuilt at the cached
        /// cursor point with no hit ids. Escape clears the model selection, the click-cycle state
        /// and the sub-entity id set.
        /// </summary>
        public void KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Handled && previousProjectedPoint != null)
            {
                GetPreivew(previousProjectedPoint, null);
            }

            if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                MutateSelection(() =>
                {
                    model.SelectedEntities.Clear();
                });
                accumulatedClickCycleScope = null;
                ResetClickCycleState();
                subIds.Clear();
            }
        }

        public void KeyUp(object? sender, System.Windows.Forms.KeyEventArgs e)
        {

        }

        /// <summary>
        /// Result of GetMouseWorldCoords: the focus-plane point, the two ray values as
        /// PixelLocationTo3DRay filled them, and the pixel fraction; init-only, so it cannot change
        /// after creation.
        /// </summary>
        internal class PickInfo
        {
            
            public Display.Math.Vector3 point { get; init; }
            public Display.Math.Vector3 rayOrigin { get; init; }
            public Display.Math.Vector3 rayDirection { get; init; }
            public Display.Math.Vector2 pixelPercent { get; init; }
        }

    }
}
