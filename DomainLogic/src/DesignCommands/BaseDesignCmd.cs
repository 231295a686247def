/*
 * Provides the shared base for designer commands: command identity, selection filtering, snapping,
 * workplane tracking and preview markers, plus the events a host subscribes to. Subclasses
 * override the virtual hooks (Start, PointSelected, EntitiesSelected, FileSelected,
 * GetPreviewEntities and the rest), which by default do nothing or return false. Snap queries go
 * through GetSnap, which caches the entities under the cursor by pick ids and hands them to the
 * SnapHelper. The helper's SnapPointChanged is re-raised with this command as sender. Selections
 * pass through the SelectedEntities setter, which drops entities of unlisted types and optional
 * placeholders and flags that it did so.
 */
using DomainData;
using DomainData.DrawingEntity;
using DrawingEntity = DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using DomainLogic.DesignCommands.Properties;

using System.Linq;


namespace DomainLogic.DesignCommands
{
    internal class BaseDesignCmd : IDesignerCommand
    {

        public string Name { get; init; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public string Summary { get; internal set; } = "";

        public virtual BoundingBox ClipBoundary { get; set; }
        public DomainData.Entity.RevitProperties.Level ActiveLevel { get; set; }

        /// <summary>
        /// In Selection mode this yields the Name of each selectable type, for example "Polyline3"
        /// for the Polyline3 type; in any other input mode it returns an empty list.
        /// </summary>
        public List<string> SelectableEntities()
        {
            // Get Last value from Split of Name
            if (InputMode == InputMode.Selection) return SelectableTypes.Select(t => t.Name.Split('.').Last()).ToList();
            return [];
        }
        public List<HotKey> HotKeys { get; set; } = new List<HotKey>();

        /// <summary>
        /// Cache key for GetSnap: the entity lookup reruns only when a new pick's ids differ from
        /// this previous pick's ids.
        /// </summary>
        private RawPickData lastPickPt = new RawPickData();
        private IDrawingEntity[] lastUnderCursorEntities = [];
        /// <summary>
        /// Extra candidate points handed to every snap query made through GetSnap.
        /// </summary>
        internal IReadOnlyList<XYZ> FixedSnapPoints { get; set; } = Array.Empty<XYZ>();

        private List<IDrawingEntity> selectedEntities = new List<IDrawingEntity>();
        public List<IDrawingEntity> SelectedEntities {
            get => selectedEntities;
            // Refills the existing list in place rather than swapping in a new one. Only items
            // whose exact runtime type is in SelectableTypes are kept, so a subclass of a listed
            // type is rejected. When DisallowPlaceholders is set, Revit placeholder inserts are
            // dropped too. Any rejection sets DisallowedTypesSelected, and nothing here sets it
            // back to false.
            private set {
                if (value != null)
                {
                    // Filter by type and placeholder
                    if (selectedEntities == null)
                    {
                        selectedEntities = new List<IDrawingEntity>();
                    }
                    else
                    {
                        selectedEntities.Clear();
                    }
                    foreach (var item in value)
                    {
                        if (SelectableTypes.Contains(item.GetType()))
                        {
                            if (DisallowPlaceholders)
                            {
                                if (item is ProductInsert pi && pi.IsRevitPlaceholder)
                                {
                                    DisallowedTypesSelected = true;
                                    continue;
                                }
                            }
                            selectedEntities.Add(item);
                        }
                        else
                        {
                            DisallowedTypesSelected = true;
                        }
                    }
                }
                else
                {
                    // A null assignment leaves the getter returning null until the next non-null
                    // assignment, which then recreates the list.
                    selectedEntities = value;
                }
            }
        }
        /// <summary>
        /// Stays true for the rest of the command's life once any selected item has been filtered
        /// out.
        /// </summary>
        internal bool DisallowedTypesSelected { get; private set; } = false;

        public InputMode InputMode { get; set; }
        internal List<Type> SelectableTypes { get; set; }
        internal bool DisallowPlaceholders { get; set; } = false;




        /// <summary>
        /// Source for the hit-test entity lookups in GetSnap.
        /// </summary>
        internal readonly IProjectData project;
        /// <summary>
        /// Owner id given to the preview entities this class creates.
        /// </summary>
        internal readonly Guid drawingId;

        internal SnapHelper ObjectSnap;
        /// <summary>
        /// Pick that was current when UpdateWorkplane first moved the workplane; ResetWorkplane
        /// restores its point.
        /// </summary>
        private RawPickData initialWorkplanePoint;
        public BaseCmdProperties DefaultProperties { get; protected set;}

        public bool CanRightClickRepeat { get; set; }

        public virtual void RestoreCommandProperties(BaseCmdProperties props)
        {
            DefaultProperties = props;
        }

        public BaseDesignCmd(IProjectData data, Guid drawingID)
        {

            project = data;
            drawingId = drawingID;
            Name = "base cmd";
            DisplayName = "base cmd";
            Description = "base cmd";
            ObjectSnap = new();
            ObjectSnap.SnapPointChanged += OnSnapPointChanged;
            // Default selection filter of seven entity types; subclasses replace it to narrow what
            // can be selected.
            SelectableTypes = [ typeof(Polyline3),
                                typeof(DrawingEntity.CalcGrid),
                                typeof(DrawingEntity.ProductInsert),
                                typeof(DomainData.Arrangement.Arrangement),
                                typeof(DrawingEntity.UserRegion),
                                typeof(DrawingEntity.CalcPath),
                                typeof(DrawingEntity.WitnessLine)];
        }
        public event EventHandler<DesignerCommandResult> Ended;

        protected void OnEnded(DesignerCommandResult e)
        {
            Ended?.Invoke(this, e);
        }

        public event EventHandler<DesignerCommandStatus> StatusChanged;

        protected void OnStatusChanged(DesignerCommandStatus e)
        {
            StatusChanged?.Invoke(this, e);
        }

        public event EventHandler<PickPointData> SnapPointChanged;

        /// <summary>
        /// Forwards the snap helper's event so that listeners see the command, not the helper, as
        /// sender.
        /// </summary>
        private void OnSnapPointChanged(object sender, PickPointData e)
        {
            SnapPointChanged?.Invoke(this, e);
        }

        public event EventHandler<DomainData.Display.DisplayState> DisplaySettingsChanged;

        protected void OnDisplaySettingsChanged(DomainData.Display.DisplayState e)
        {
            DisplaySettingsChanged?.Invoke(this, e);
        }

        public event EventHandler<DesignerCommandPreview> PreviewUpdated;

        protected void OnPreviewUpdated(DesignerCommandPreview e)
        {
            PreviewUpdated?.Invoke(this, e);
        }
        /// <summary>
        /// A null pick is ignored, and PreviewUpdated fires only when the preview holds at least
        /// one entity. The base GetPreviewEntities returns null entities, so without an override
        /// nothing is raised.
        /// </summary>
        public virtual void RefreshPreview(RawPickData pickPoint)
        {
            if (pickPoint == null) return;
            var previewItems = GetPreviewEntities(pickPoint);
            if (previewItems?.Entities?.Length > 0) OnPreviewUpdated(previewItems);
        }
        public event EventHandler<InputMode> RequestFileInput;

        /// <summary>
        /// Only the file-type input modes raise RequestFileInput; in any other mode the call does
        /// nothing.
        /// </summary>
        protected void OnRequestFileInput()
        {
            if (InputMode == InputMode.Folder ||
                InputMode == InputMode.IesFile ||
                InputMode == InputMode.RevitExport ||
                InputMode == InputMode.DesignerExport ||
                InputMode == InputMode.GenericFile ||
                InputMode == InputMode.OutputFile ||
                InputMode == InputMode.LegacyFile) RequestFileInput?.Invoke(this, InputMode);
        }

        public event EventHandler<BridgeCommand> UpdateBridge;

        protected void OnUpdateBridge(BridgeCommand e)
        {
            UpdateBridge?.Invoke(this, e);
        }
        public virtual void Cancel()
        {

        }

        public virtual bool CanStart()
        {
            return true;
        }

        /// <summary>
        /// A non-null list goes through the filtering setter, and the status message and the
        /// returned ids describe only the entities that were kept. A null list clears the selection
        /// to null and returns null.
        /// </summary>
        public virtual List<Guid> EntitiesSelected(IList<IDrawingEntity> selected)
        {
            if (selected != null)
            {
                SelectedEntities = selected.ToList();
                OnStatusChanged(new DesignerCommandStatus($"{DisplayName}: ({SelectedEntities.Count}) Selected. Select more entities or right click"));
                return SelectedEntities.Select(x => x.Id).ToList();
            }
            SelectedEntities = null;
            return null;
        }

        public virtual async Task<bool> FileSelected(string filePath, ProductFiles productFiles = default)
        {
            return await Task.FromResult(false);
        }

        public virtual DesignerCommandPreview GetPreviewEntities(RawPickData point) {
            return new DesignerCommandPreview("default", (IDrawingEntity[])null);
        }
        public virtual bool PreviewMouseUp(RawPickData point)
        {
            return false; // default for commands that don't need a preview.
        }

        public virtual bool HasUndoableSteps() 
        { 
            return false; 
        }
        public virtual bool PointSelected(RawPickData point) 
        {
            return false;
        }

        public virtual void Start()
        {
        }

        public virtual bool StepComplete()
        {
            return false;
        }

        public virtual void UndoStep()
        {
        }


        /// <summary>
        /// Each call overwrites the helper's increment, exact-distance and window settings, so
        /// values from an earlier call never carry over.
        /// </summary>
        internal PickPointData GetSnap(RawPickData pt, List<XYZ> alignmentPoints = null, double snapIncrement = -1, double angleIncrement = -1, bool exactDistance = false, CeilingGridResult grid = null)
        {
            if (alignmentPoints == null) alignmentPoints = new List<XYZ>();

            ObjectSnap.Settings.SnapIncrement = snapIncrement;
            ObjectSnap.Settings.AngleIncrement = angleIncrement;
            ObjectSnap.Settings.ExactDistance = exactDistance;
            ObjectSnap.Settings.WindowExtents = pt.CameraExtents;
            // The entity lookup runs only when the pick ids changed and object snap is on; with
            // unchanged ids the previous array is reused. When object snap is off, the cache is
            // emptied so that stale entities are not snapped to.
            if (!lastPickPt.PickIds.SequenceEqual(pt.PickIds) && ObjectSnap.Settings.ObjectSnap)
            {
                var hitTest = project.GetDrawingEntities(drawingId, [.. pt.PickIds]);
                lastUnderCursorEntities = hitTest.ToArray();
            }
            else if (!ObjectSnap.Settings.ObjectSnap && lastUnderCursorEntities.Any())
            {
                lastUnderCursorEntities = [];
            }
            lastPickPt = pt;
            return ObjectSnap.PickGetPointData(pt.Point, pt.PickOrigin, pt.PickDirection, lastUnderCursorEntities, alignmentPoints, null, grid, FixedSnapPoints);
        }
        /// <summary>
        /// The workplane moves only when the snap found a point, the camera defines both a
        /// workplane point and a normal, and the snapped point lies off that plane. The camera is
        /// changed in place and then sent as the new display state.
        /// </summary>
        internal void UpdateWorkplane(PickPointData snapPoint, RawPickData pt)
        {
            if (snapPoint.PointType == PickPointType.NONE || pt.Camera == null) return;
            if (!pt.Camera.WorkplanePoint.HasValue) return;
            if (!pt.Camera.WorkplaneNormal.HasValue) return;
            if (!snapPoint.Point.IsPointOnPlane(pt.Camera.WorkplanePoint.Value, pt.Camera.WorkplaneNormal.Value))
            {
                // Only the first move is recorded, so ResetWorkplane returns to the workplane as
                // it was before this command began moving it.
                if (initialWorkplanePoint == null) initialWorkplanePoint = pt;
                pt.Camera.WorkplanePoint = snapPoint.Point;
                DisplaySettingsChanged?.Invoke(this, pt.Camera);
            }
        }

        /// <summary>
        /// Sends a display state that carries only the workplane point. The recorded pick is not
        /// cleared, so repeated calls resend the same point.
        /// </summary>
        internal void ResetWorkplane()
        {
            if (initialWorkplanePoint != null)
            {
                var displaySettings = new DomainData.Display.DisplayState()
                {
                    WorkplanePoint = initialWorkplanePoint.Point
                };
                DisplaySettingsChanged?.Invoke(this, displaySettings);
            }
        }





        /// <summary>
        /// NONE gives no markers, and ON, EDGE and ON_SURFACE give a single orange cross. Every
        /// other snap type gives a blue marker shaped by GetPointType, plus one dashed blue line
        /// for each aligned-point group.
        /// </summary>
        internal IDrawingEntity[] GetSnapPreview(PickPointData pt)
        {
            if (pt.PointType == PickPointType.NONE)
            {
                return [];
            }
            if (pt.PointType == PickPointType.ON || pt.PointType == PickPointType.EDGE || pt.PointType == PickPointType.ON_SURFACE)
            {
                return new List<IDrawingEntity>()
                {
                    new DrawingEntity.Point(drawingId) {Location = pt.Point, Color = System.Drawing.Color.Orange, Style = DrawingEntity.Point.PointStyle.Cross, IsUIDrawingEntity = true},


                }.ToArray();
            }

            var rtn = new List<IDrawingEntity>()
            {
                new DrawingEntity.Point(drawingId) {Location = pt.Point, Color = System.Drawing.Color.Blue, Style = GetPointType(pt.PointType), IsUIDrawingEntity = true}
                // Transient preview of where the alignment vector is projecting too!


            };
            if (pt.AlignedPoints.Count > 0)
            {

                foreach (var item in pt.AlignedPoints)
                {
                    // The snapped point comes first, so the dashed line runs from the cursor back
                    // through that group's alignment points; vertex lists that fail validation are
                    // skipped.
                    var points = new List<XYZ>() { pt.Point };
                    points.AddRange(item.Points);
                    if (!Polyline3.ValidVerticies(points)) continue;
                    // make line from current pt back to alignment origin
                    rtn.Add(new Polyline3([.. points], drawingId) { Color = System.Drawing.Color.Blue, Style = new LineStyle(1, LineStyle.DashPattern.CustomFourTwo), IsUIDrawingEntity = true });
                }
            }


            return rtn.ToArray();
        }

        /// <summary>
        /// For example, MIDDLE maps to Triangle and CEILINGGRID to PlusToBase; any type not listed
        /// falls back to Square.
        /// </summary>
        private static DrawingEntity.Point.PointStyle GetPointType(PickPointType snap)
        {
            return snap switch
            {
                PickPointType.ON or PickPointType.ON_LINE => DrawingEntity.Point.PointStyle.Cross,
                PickPointType.PERPENDICULAR => DrawingEntity.Point.PointStyle.X,
                PickPointType.MIDDLE => DrawingEntity.Point.PointStyle.Triangle,
                PickPointType.CENTER or PickPointType.CEILINGGRID or PickPointType.FIXED => DrawingEntity.Point.PointStyle.PlusToBase,
                _ => DrawingEntity.Point.PointStyle.Square,
            };
        }
        internal void AddSnapPreview(ref List<IDrawingEntity> entities, PickPointData pt)
        {
            var item = GetSnapPreview(pt);
            if (item != null) entities.AddRange(item);
        }

        /// <summary>
        /// Replaces the whole settings object, but GetSnap still overwrites its increment,
        /// exact-distance and window values on every call.
        /// </summary>
        public void ApplySnapSettings(SnapSettings settings)
        {
            ObjectSnap.Settings = settings;
        }

        public virtual void ApplyParameters(Dictionary<string, object> parameters)
        {
        }

        /// <summary>
        /// The default ignores progress and cancellation, runs the synchronous Start and completes
        /// at once.
        /// </summary>
        public virtual Task StartAsync(IProgress<DomainData.Project.ProgressData> progress = null, CancellationToken cancellationToken = default)
        {
            Start();
            return Task.CompletedTask;
        }
    }
}
