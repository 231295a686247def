/*
 * Manages interactive design commands for one drawing. It takes a table of command names and types
 * from a command provider and builds one instance of each type at construction, only to collect
 * command info and hotkeys. After that it creates a fresh instance every time a command starts.
 * Only one command is active at a time. StartCommand connects that command's events to the
 * controller's own events and runs it asynchronously. CancelCommand disconnects it, saves its
 * properties under its name and cancels its token. Picks, previews, files and step completion from
 * the view are passed to the active command. Clip boundary, active level and snap settings are
 * held here and applied to each new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.DesignCommands;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using Microsoft.Extensions.Logging;
using Utilities;

namespace DomainLogic.Services
{
    public class DesignerCommandController
    {
        /// <summary>
        /// These are re-raised from the active command's events by the handlers below, with the
        /// command instance as sender. RunCommandAsync also raises CommandEnded and
        /// CommandStatusChanged with the controller as sender.
        /// </summary>
        public event EventHandler<DesignerCommandResult> CommandEnded;
        public event EventHandler<DesignerCommandStatus> CommandStatusChanged;
        public event EventHandler<PickPointData> CommandSnapPointChanged;
        public event EventHandler<DisplayState> DisplaySettingsChanged;
        public event EventHandler<BridgeCommand> UpdateBridge;
        public event EventHandler<DesignerCommandPreview> PreviewUpdated;
        public event EventHandler<InputMode> CommandFileInput;

        /// <summary>
        /// This is built from the instances created at construction. UpdateHotKeys replaces it with
        /// copies that carry the new hotkey lists.
        /// </summary>
        public CommandInfo[] CommandInfos { get; private set; }

        /// <summary>
        /// Maps command names to types. With the dictionary built by DesignerCommandProvider,
        /// lookups use the default comparer and are case-sensitive, so "restoreArrangementStrategy"
        /// must be given with that exact casing.
        /// </summary>
        private readonly Dictionary<string, Type> commands;
        /// <summary>
        /// Holds the last DefaultProperties seen for each command name. It is written in
        /// CancelCommand and read in StartCommand, so a user's settings carry over to the next run
        /// of the same command.
        /// </summary>
        private readonly Dictionary<string, BaseCmdProperties> commandSettings = new ();
        private readonly ObjectSnap.SnapSettings snapSettings;
        /// <summary>
        /// Snapshot of the hotkeys taken at construction. UpdateHotKeys replaces hotKeyController
        /// but leaves this list unchanged.
        /// </summary>
        private readonly List<HotKey> _defaultHotKeys;
        /// <summary>
        /// Name of the last ended command that allows right-click repeat, used by StepCompleted
        /// when no command is active. It is not cleared when a non-repeatable command ends, so the
        /// earlier name stays available.
        /// </summary>
        private string lastCmdName = string.Empty;
        /// <summary>
        /// Not readonly because UpdateHotKeys swaps in a new controller built from user bindings.
        /// </summary>
        private HotKeyController hotKeyController;

        private readonly IProjectData project;
        private readonly Guid drawingId;

        // Updated via SetClipBoundary.
        // Passed to every new command instance.
        private BoundingBox clipBoundary;
  
        // Updated via SetActiveLevel.
        // Passed to every new command instance.
        private Level activeLevel;

        internal void SetClipBoundary(BoundingBox boundary)
        {
            clipBoundary = boundary;
            // Also push to the currently-active command so it immediately uses the new boundary.
            if (activeCommand != null)
                activeCommand.ClipBoundary = boundary;
        }

        /// <summary>
        /// Works like SetClipBoundary: the level is stored for future instances and pushed to the
        /// running command straight away.
        /// </summary>
        internal void SetActiveLevel(Level level)
        {
            activeLevel = level;
            if (activeCommand != null)
                activeCommand.ActiveLevel = level;
        }
        /// <summary>
        /// Token source for the running command's StartAsync. StartCommand creates one per run, and
        /// CancelCommand cancels, disposes and clears it.
        /// </summary>
        private CancellationTokenSource _commandCts;
        /// <summary>
        /// Last location passed to GetPreview. It stays null until the first preview, and it is
        /// reused when properties change so the preview redraws at the last cursor position.
        /// </summary>
        private RawPickData _lastKnownPick;

        /// <summary>
        /// These types are added to the SelectableTypes of every BaseDesignCmd that CommandFactory
        /// creates. The constructor turns null into an empty array.
        /// </summary>
        private readonly IReadOnlyList<Type> extraSelectableTypes;
        /// <summary>
        /// May be null, in which case commands keep their own FixedSnapPoints.
        /// </summary>
        private readonly IReadOnlyList<XYZ> fixedSnapPoints;

        /// <summary>
        /// Null while idle. StartCommand sets it and CancelCommand clears it.
        /// </summary>
        private IDesignerCommand activeCommand { get; set; }

        public InputMode InputMode => activeCommand?.InputMode ?? InputMode.None;
        /// <summary>
        /// The getter returns null while idle. The setter does nothing if no command is running or
        /// the value is null.
        /// </summary>
        public BaseCmdProperties ActiveCmdProperties
        {
            get => activeCommand?.DefaultProperties;
            set
            {
                if (activeCommand != null && value != null)
                {
                    activeCommand.RestoreCommandProperties(value);
                    // Changing a property implies a request to re-render the preview with the new props, If the selection hasn't changed yet, just sit on the same part of the workflow but update the preview with the new pick point
                    activeCommand.RefreshPreview(_lastKnownPick);
                }
            }
        }

        /// <summary>
        /// Builds a new CommandInfo from the running instance on each call, so its HotKeys come
        /// from the command itself and do not reflect later UpdateHotKeys changes.
        /// </summary>
        public CommandInfo ActiveCmdInfo
        {
            get
            {
                if (activeCommand != null)
                    return GetCommandInfo(activeCommand);
                return null;
            }
        }

        /// <summary>
        /// Uses the built-in DesignerCommandProvider, where debug adds the debug-only commands to
        /// the table.
        /// </summary>
        public DesignerCommandController(IProjectData data, Guid drawingId, SnapSettings snapSettings, bool debug = false, IReadOnlyList<Type> extraSelectableTypes = null, IReadOnlyList<XYZ> fixedSnapPoints = null) : this(data, drawingId, snapSettings, new DesignerCommandProvider(debug), extraSelectableTypes, fixedSnapPoints)
        {

        }

        public DesignerCommandController(IProjectData data, Guid drawingId, SnapSettings snapSettings, ICommandProvider commandProvider, IReadOnlyList<Type> extraSelectableTypes = null, IReadOnlyList<XYZ> fixedSnapPoints = null)
        {
            this.snapSettings = snapSettings;
            this.project = data;
            this.drawingId = drawingId;
            this.extraSelectableTypes = extraSelectableTypes ?? Array.Empty<Type>();
            this.fixedSnapPoints = fixedSnapPoints;
            commands = commandProvider.RegisterCommands();
            var instances = new List<IDesignerCommand>();
            // Each registered type is instantiated once here to read its hotkeys and info. These
            // instances are never started and have no event handlers. A type that cannot be
            // constructed is left out of CommandInfos and hotkeys but stays in commands, so
            // starting it later returns without doing anything.
            foreach (var kvp in commands)
            {
                var cmdInstance = CommandFactory(kvp.Value, data, drawingId);
                if (cmdInstance != null)
                {
                    instances.Add(cmdInstance);
                }
            }
            hotKeyController = new HotKeyController(instances);
            // ToList copies the hotkeys so this snapshot is independent of the controller's own
            // list.
            _defaultHotKeys = hotKeyController.GetHotKeys().ToList();
            CommandInfos = instances.Select(x => GetCommandInfo(x)).ToArray();
        }

        /// <summary>
        /// These handlers only forward a command's event to the matching controller event. They are
        /// attached in StartCommand and detached in CancelCommand.
        /// </summary>
        private void CmdInstance_DisplaySettingsChanged(object sender, DisplayState e)
        {
            DisplaySettingsChanged?.Invoke(sender, e);
        }

        private void CmdInstance_PreviewChanged(object sender, DesignerCommandPreview e)
        {
            PreviewUpdated?.Invoke(sender, e);
        }

        private void CmdInstance_StatusChanged(object sender, DesignerCommandStatus e)
        {
            CommandStatusChanged?.Invoke(sender, e);
        }

        private void CmdInstance_SnapPointChanged(object sender, PickPointData e)
        {
            CommandSnapPointChanged?.Invoke(sender, e);
        }

        private void CmdInstance_FileRequest(object sender, InputMode e)
        {
            CommandFileInput?.Invoke(sender, e);
        }

        /// <summary>
        /// The name is read before CancelCommand, because CancelCommand sets activeCommand to null.
        /// </summary>
        private void currentCmdEnded(object sender, DesignerCommandResult e)
        {
            // Get the name of the comamnd if it allows right click repeat
            if(activeCommand!=null)
            {
                if (activeCommand.CanRightClickRepeat)
                {
                    lastCmdName = activeCommand.Name;
                }
            }
            // Saves the finished command's properties, disconnects its handlers and cancels its
            // token before listeners are told it ended.
            CancelCommand();
            CommandEnded?.Invoke(sender, e);
        }

        private void CmdInstance_UpdateBridge(object sender, BridgeCommand e)
        {
            UpdateBridge?.Invoke(sender, e);
        }

        internal bool CommandExists(string commandName)
        {
            return commands.ContainsKey(commandName);
        }

        /// <summary>
        /// Unknown names, and types that cannot be constructed, are ignored without any error.
        /// </summary>
        public void StartCommand(string commandName, IDrawingEntity[] selected = null, Dictionary<string, object> parameters = null)
        {
            if (commands.ContainsKey(commandName))
            {
                var tt = commands[commandName];
                // A new instance is made for every start, so no state carries over between runs
                // apart from the saved properties.
                var cmdInstance = CommandFactory(tt, project, drawingId);
                if (cmdInstance == null)
                {
                    return;
                }
                if (activeCommand != null)
                {
                    // Undo is handled specially. If the running command has undoable steps, undo
                    // goes back one step inside it, the new UndoCmd instance is discarded and the
                    // running command continues. Otherwise the running command is cancelled, with
                    // its properties saved, and undo runs as its own command.
                    if (cmdInstance is UndoCmd undoCmd && activeCommand.HasUndoableSteps())
                    {
                        activeCommand.UndoStep();
                        return;
                    }
                    else
                    {
                        CancelCommand();
                    }
                }
                // Saved properties are restored before parameters and snap settings are applied to
                // the instance.
                if (commandSettings.ContainsKey(commandName))
                {
                    cmdInstance.RestoreCommandProperties(commandSettings[commandName]);
                }
                cmdInstance.ClipBoundary = clipBoundary; // Set clip boundary on the instance before assigning it as active command so it can be used on construction.
                cmdInstance.ActiveLevel  = activeLevel;  // Set active level so level-relative commands know which level elevation to use.
                cmdInstance.ApplyParameters(parameters);
                cmdInstance.ApplySnapSettings(snapSettings);
                // Handlers are attached before EntitiesSelected so that any events raised while
                // the selection is processed reach listeners.
                cmdInstance.Ended += currentCmdEnded;
                cmdInstance.StatusChanged += CmdInstance_StatusChanged;
                cmdInstance.SnapPointChanged += CmdInstance_SnapPointChanged;
                cmdInstance.DisplaySettingsChanged += CmdInstance_DisplaySettingsChanged;
                cmdInstance.RequestFileInput += CmdInstance_FileRequest;
                cmdInstance.UpdateBridge += CmdInstance_UpdateBridge;
                cmdInstance.PreviewUpdated += CmdInstance_PreviewChanged;
                // Assigned before EntitiesSelected because a command that ends during selection
                // goes through currentCmdEnded and CancelCommand, which need it as activeCommand.
                activeCommand = cmdInstance;
                if (selected != null)
                {
                    cmdInstance.EntitiesSelected(selected);
                    // If the command ended during selection, CancelCommand has cleared
                    // activeCommand. In that case StartAsync is skipped and no token source is
                    // created.
                    if (activeCommand != cmdInstance)
                    {
                        return;
                    }
                }
                _commandCts = new CancellationTokenSource();
                // Started without awaiting. RunCommandAsync handles cancellation and other
                // exceptions itself.
                _ = RunCommandAsync(activeCommand, _commandCts.Token);
            }
        }


        /// <summary>
        /// Progress captures the synchronization context present when it is created, if there is
        /// one, and posts status reports there. A cooperative cancellation is swallowed. Any other
        /// exception is reported as a CommandEnded with Success false and the exception.
        /// </summary>
        private async Task RunCommandAsync(IDesignerCommand cmd, CancellationToken ct)
        {
            var progress = new Progress<ProgressData>(p =>
            {
                CommandStatusChanged?.Invoke(this, new DesignerCommandStatus(p.Status));
            });

            try
            {
                await cmd.StartAsync(progress, ct);
            }
            catch (OperationCanceledException)
            {
                // command cancelled cooperatively
            }
            catch (Exception ex)
            {
                CommandEnded?.Invoke(this, new DesignerCommandResult { Success = false, Exception = ex });
            }
        }


        /// <summary>
        /// Does nothing harmful while idle and always leaves activeCommand null.
        /// </summary>
        public void CancelCommand()
        {
            if (activeCommand != null)
            {
                // Store the active command settings
                if (activeCommand.DefaultProperties != null)
                {
                    // Store settings preset by user
                    commandSettings[activeCommand.Name] = activeCommand.DefaultProperties;
                }
                // Ended is removed before Cancel, so a command that raises Ended while cancelling
                // does not re-enter currentCmdEnded.
                activeCommand.Ended -= currentCmdEnded;
                activeCommand.Cancel();
                activeCommand.StatusChanged -= CmdInstance_StatusChanged;
                activeCommand.SnapPointChanged -= CmdInstance_SnapPointChanged;
                activeCommand.DisplaySettingsChanged -= CmdInstance_DisplaySettingsChanged;
                activeCommand.RequestFileInput -= CmdInstance_FileRequest;
                activeCommand.UpdateBridge -= CmdInstance_UpdateBridge;
                activeCommand.PreviewUpdated -= CmdInstance_PreviewChanged;
                // The token is cancelled after the command's own Cancel, which ends the awaited
                // StartAsync.
                _commandCts?.Cancel();
                _commandCts?.Dispose();
                _commandCts = null;
            }
            activeCommand = null;
        }

        public string GetActiveCmdName()
        {
            return activeCommand?.Name;
        }

        public string GetActiveCmdDisplayName()
        {
            return activeCommand?.DisplayName;
        }

        /// <summary>
        /// Returns the controller's own list rather than a copy, so changing it changes hotkey
        /// lookups.
        /// </summary>
        internal List<HotKey> GetAllCmdHotKeys()
        {
            return hotKeyController.GetHotKeys();
        }

        /// <summary>
        /// Returns every hotkey that was built into the app — i.e. the snapshot from construction time.
        /// </summary>
        public List<HotKey> GetDefaultHotKeys()
        {
            // Returns a copy so callers cannot change the construction-time snapshot.
            return _defaultHotKeys.ToList();
        }

        // Covers rebinding a key to a new command or removing a binding entirely.
        public void UpdateHotKeys(List<HotKey> hotkeys)
        {
            // The new controller copies the list. Lookup takes the first matching binding, so list
            // order decides between duplicate key combinations.
            hotKeyController = new HotKeyController(hotkeys);

            // Grouping ignores case, so hotkeys with CommandName "Move" attach to the command
            // named "move".
            var byCommand = hotkeys
                .GroupBy(h => h.CommandName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Commands without entries get an empty hotkey list. Hotkeys naming an unregistered
            // command still work in lookups but appear in no CommandInfo.
            CommandInfos = CommandInfos.Select(info => new CommandInfo
            {
                Name = info.Name,
                DisplayName = info.DisplayName,
                Description = info.Description,
                Summary = info.Summary,
                SelectableEntities = info.SelectableEntities,
                HotKeys = byCommand.TryGetValue(info.Name, out var hk) ? hk : new List<HotKey>()
            }).ToArray();
        }

        /// <summary>
        /// The location is stored even while idle, and the result is null in that case.
        /// </summary>
        public DesignerCommandPreview GetPreview(RawPickData location)
        {
            _lastKnownPick = location;
            return activeCommand?.GetPreviewEntities(location);
        }

        /// <summary>
        /// Returns null while idle. Otherwise it returns the ids the command reports for the
        /// selection.
        /// </summary>
        internal List<Guid> EntitiesSelected(List<IDrawingEntity> selected)
        {
            if (activeCommand == null)
            {
                return null;
            }
            return activeCommand.EntitiesSelected(selected);
        }

        internal List<Guid> GetCommandSelection()
        {
            return activeCommand?.SelectedEntities?.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Returns true while idle or when the active command is not a BaseDesignCmd. Otherwise it
        /// needs an exact type match: Contains compares Type objects, so a subclass of a listed
        /// type is rejected.
        /// </summary>
        internal bool IsEntityTypeSelectable(IDrawingEntity entity)
        {
            return activeCommand is not BaseDesignCmd b || b.SelectableTypes.Contains(entity.GetType());
        }

        /// <summary>
        /// These input methods report false while idle and otherwise return the active command's
        /// answer.
        /// </summary>
        internal bool PointSelected(RawPickData pt)
        {
            if (activeCommand == null)
            {
                return false;
            }
            return activeCommand.PointSelected(pt);
        }

        internal bool PreviewMouseUp(RawPickData pt)
        {
            if (activeCommand == null)
            {
                return false;
            }
            return activeCommand.PreviewMouseUp(pt);
        }

        internal Task<bool> FileSelected(string path, ProductFiles files = null)
        {
            if (activeCommand == null)
            {
                return Task.FromResult(false);
            }
            return activeCommand.FileSelected(path, files);
        }


        /// <summary>
        /// While idle, this restarts the last repeatable command but still returns false. For
        /// example, a step completion after a repeatable "move" has ended starts "move" again.
        /// </summary>
        internal bool StepCompleted()
        {
            if (activeCommand == null)
            {
                if (!string.IsNullOrEmpty(lastCmdName))
                {
                    StartCommand(lastCmdName);
                }
                return false;
            }
            return activeCommand.StepComplete();
        }

        /// <summary>
        /// First tries a constructor taking project data and drawing id. Any exception there,
        /// including one thrown inside that constructor, falls back to a parameterless constructor.
        /// If that also fails, it returns null.
        /// </summary>
        private IDesignerCommand CommandFactory(Type type, IProjectData projectData, Guid drawingId)
        {
            if (type != null)
            {
                IDesignerCommand cmd = null;
                try
                {
                    cmd = (IDesignerCommand)Activator.CreateInstance(type, projectData, drawingId);
                }
                catch
                {
                    // ignored
                }

                if (cmd == null)
                {
                    try
                    {
                        cmd = (IDesignerCommand)Activator.CreateInstance(type);
                    }
                    catch
                    {
                        return null;
                    }
                }

                // Adds extra selectable types without duplicating any already listed, changing
                // this instance's SelectableTypes directly.
                if (cmd is BaseDesignCmd b)
                {
                    foreach (var extra in extraSelectableTypes)
                    {
                        if (!b.SelectableTypes.Contains(extra))
                            b.SelectableTypes.Add(extra);
                    }
                    if (fixedSnapPoints != null)
                        b.FixedSnapPoints = fixedSnapPoints;
                }
                return cmd;
            }
            return null;
        }

        /// <summary>
        /// The raw key is normalised first, for example "OemPlus" becomes "+". Key comparison in
        /// HotKey ignores case, and the result is null when no binding matches.
        /// </summary>
        public string GetCMDByShortCut(string keyCode, bool shift, bool control, bool alt)
        {
            var normalisedKey = HotKeyNormaliser.NormaliseKey(keyCode);
            return hotKeyController.GetCommandFromHotKey(normalisedKey, shift, control, alt);
        }

        /// <summary>
        /// Captures the command's own hotkeys and selectable entity description at the time of the
        /// call.
        /// </summary>
        private CommandInfo GetCommandInfo(IDesignerCommand cmd)
        {
            return new CommandInfo
            {
                Name = cmd.Name,
                DisplayName = cmd.DisplayName,
                Description = cmd.Description,
                HotKeys = cmd.HotKeys,
                Summary = cmd.Summary,
                SelectableEntities = cmd.SelectableEntities()
            };
        }
    }

    /// <summary>
    /// Supplies the built-in name-to-type table. The debug flag adds development-only commands.
    /// </summary>
    internal class DesignerCommandProvider : ICommandProvider
    {
        private readonly bool debug;
        public DesignerCommandProvider(bool debug = false)
        {
            this.debug = debug;
        }
        /// <summary>
        /// Later assignments to an existing key replace earlier ones, so each name maps to exactly
        /// one type.
        /// </summary>
        public Dictionary<string, Type> RegisterCommands()
        {
            Dictionary<string, Type> commands = new Dictionary<string, Type>();
            // Register and store of inheritors of BaseDesignCmd
            // With key dictionary as string for name of cmd
            // With value dictionary Design Cmd Created by Command Creator
            commands["distance"] = typeof(DistanceCmd);
            commands["undo"] = typeof(UndoCmd);
            commands["redo"] = typeof(RedoCmd);
            commands["erase"] = typeof(EraseCmd);
            commands["move"] = typeof(MoveCmd);
            commands["copy"] = typeof(CopyCmd);
            commands["mirror"] = typeof(MirrorCmd);
            commands["polygoncalcgrid"] = typeof(PolygonCalcGrid);
            commands["autocalcgrid"] = typeof(AutoCalcGrid);
            commands["surfacecalcgrid"] = typeof(SurfaceCalcGrid);
            commands["placeluminaire"] = typeof(PlaceLuminaire);
            commands["placearrangement"] = typeof(PlaceArrangement);
            commands["placearrangement2pt"] = typeof(PlaceArrangement2Pt);
            commands["placeluminaireonwall"] = typeof(PlaceLuminaireOnWall);
            commands["placeluminaireonsurface"] = typeof(PlaceLuminaireOnSurface);
            commands["placeluminaireonany"] = typeof(PlaceLuminaireOnAnySurface);
            commands["placeluminairecentered"] = typeof(PlaceLuminaireCentered);
            commands["sendtobridge"] = typeof(SendToBridgeCmd);
            commands["calculate"] = typeof(CalculateCmd);
            commands["autolayout"] = typeof(AutoLumenMethod);
            commands["explode"] = typeof(Explode);
            commands["restoreArrangementStrategy"] = typeof(RestoreArrangementStrategy);
            commands["griddisplay"] = typeof(GridDisplay);
            commands["gridtagmove"] = typeof(GridTagMove);
            commands["luminairedisplay"] = typeof(LuminaireDisplay);
            commands["createroom"] = typeof(CreateRoom);
            commands["liveorient"] = typeof(LiveOrient);
            commands["orient"] = typeof(OrientCmd);
            commands["changedisplaymode"] = typeof(ChangeDisplayMode);
            commands["render"] = typeof(RenderCmd);
            commands["detectceilinggrids"] = typeof(DetectCeilingGrids);
            commands["isolate"] = typeof(Isolate);
            commands["editroom"] = typeof(EditRoom);
            commands["rectangularcalcgrid"] = typeof(RectangularCalcGrid);
            commands["perimetercalcgrid"] = typeof(PerimeterCalcGrid);
            commands["addpolygonmask"] = typeof(AddPolygonMask);
            commands["addrectanglemask"] = typeof(AddRectangleMask);
            commands["removemask"] = typeof(RemoveMask);
            commands["boundsedit"] = typeof(BoundsEdit);
            commands["ceilinggriddisplay"] = typeof(CeilingGridDisplay);
            commands["setworkplane"] = typeof(SetWorkplane);
            commands["goinside"] = typeof(GoInside);
            commands["section"] = typeof(Section);
            commands["regiondisplay"] = typeof(RegionDisplay);
            commands["workplanedisplay"] = typeof(WorkplaneDisplay);
            commands["createroomexisting"] = typeof(CreateRoomFromExisting);
            commands["createroomclipboundary"] = typeof(CreateRoomFromClipBoundary);
            commands["alignvertical"] = typeof(AlignVertical);
            commands["alignhorizontal"] = typeof(AlignHorizontal);
            commands["distributehorizontal"] = typeof(DistributeHorizontal);
            commands["distributevertical"] = typeof(DistributeVertical);
            commands["createroomrectangular"] = typeof(CreateRoomRectangular);
            commands["distributehorizontaluserspacing"] = typeof(DistributeHorizontalUserSpacing);
            commands["editarrangement"] = typeof(EditArrangement);
            commands["placearrangementpath"] = typeof(PlaceArrangementPath);
            commands["editarrangementpath"] = typeof(EditArrangementPath);
            commands["placearrangementarc"] = typeof(PlaceArrangementArc);
            commands["editarrangementarc"] = typeof(EditArrangementArc);
            commands["placearrangementcircle"] = typeof(PlaceArrangementCircle);
            commands["editarrangementcircle"] = typeof(EditArrangementCircle);
            commands["editgrid"] = typeof(EditGrid);
            commands["aim"] = typeof(AimCmd);
            commands["suspendtoceiling"] = typeof(SuspendToCeilingCmd);
            commands["changerendermode"] = typeof(ChangeRenderMode);
            commands["revit"] = typeof(ParseRevitCmd);

            // Debug-only entries are added after the standard ones and use names distinct from
            // them.
            if (debug)
            {
                commands["line"] = typeof(LineCmd);
                commands["parse"] = typeof(ParseGeomCmd);
                commands["parsedesignerentities"] = typeof(ParseWarpDesignerDocCmd);
                commands["findentity"] = typeof(FindEntity);
                commands["clearundo"] = typeof(ClearUndoCmd);
                commands["calcpath"] = typeof(LineCalcPath);
                commands["clearrenderdata"] = typeof(ClearRenderData);
                commands["openarchive"] = typeof(OpenArchive);
                commands["openlegacy"] = typeof(ParseLegacyCmd);
                commands["createuserregionsfromgrids"] = typeof(CreateUserRegionsFromCalcGridsCmd);
                commands["savearchive"] = typeof(SaveArchive);
                commands["bridgestartup"] = typeof(BridgeStartUp);
                commands["parserenderoutput"] = typeof(ParseRenderOutputCmd);
                commands["zoomwindow"] = typeof(ZoomWindow);
                commands["createsectionlinework"] = typeof(CreateSectionLinework);
                commands["pdfcreate"] = typeof(PdfCreate);
                commands["getblockinfo"] = typeof(GetBlockInfo);
                commands["decomposerectangle"] = typeof(DecomposeRectangle);
                commands["regionwrappervolume"] = typeof(RegionWrapperVolumeCmd);
                commands["isolatehard"] = typeof(IsolateHard);

                // Built-in debug commands that allow for easy testing of error scenarios. These are only registered in debug mode and are not meant for production use. They can be invoked via the command bar or hot keys in debug mode to simulate cmds failing in specific stages of the command lifecycle and verify that error handling and reporting works correctly.
                commands["debugerrorinstart"] = typeof(DomainLogic.DesignCommands.Debug.ErrorInStart);
                commands["debugerrorinfileselected"] = typeof(DomainLogic.DesignCommands.Debug.ErrorInFileSelected);
                commands["debugerrorinpointselected"] = typeof(DomainLogic.DesignCommands.Debug.ErrorInPointSelected);
                commands["debugerrorinstepcomplete"] = typeof(DomainLogic.DesignCommands.Debug.ErrorInStepComplete);
            }

            return commands;
        }
    }
}
