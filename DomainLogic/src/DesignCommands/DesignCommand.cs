using DomainData;
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Turbolift.WarpClasses;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// Contract for an interactive drawing command: the editor starts it, feeds it picks,
    /// selections, files and keys, and listens to its events until Ended fires.
    /// </summary>
    public interface IDesignerCommand
    {
        string Name { get; }
        string DisplayName { get; }
        string Description { get; }
        string Summary { get; }
        List<string> SelectableEntities();

        BoundingBox ClipBoundary { get; set; }

        DomainData.Entity.RevitProperties.Level ActiveLevel { get; set; }

        void Start();

        Task StartAsync(IProgress<ProgressData> progress = null, CancellationToken cancellationToken = default);

        void Cancel();

        List<IDrawingEntity> SelectedEntities { get; }

        bool HasUndoableSteps();

        void UndoStep();

        /// <summary>
        /// Some commands don't require that entities be selected before the command is started.  Those commands are exceptional.  The rest will not have this be true.  For example, you may not start a ApplyScene without having first selected some entities (ApplyScene is the default state).  You might start PlaceEngineerInventory immediately, by starting it twice.
        /// </summary>
        /// <returns></returns>
        bool CanStart();

        InputMode InputMode { get; }

        /// <summary>
        /// This MUST be set to TRUE until you start the command.  Then it MUST be turned off if the command you start does NOT repeat, otherwise it will start even when not starting a command.
        /// </summary>
        bool CanRightClickRepeat { get; set; }

        /// <summary>
        /// Last-used command properties for session persistence (useful for repeating commands).
        /// Null if the command has no properties object.
        /// </summary>
        Properties.BaseCmdProperties DefaultProperties { get; }

        // ? Events
        event EventHandler<DesignerCommandResult> Ended;

        event EventHandler<DesignerCommandStatus> StatusChanged;

        event EventHandler<PickPointData> SnapPointChanged;

        event EventHandler<DomainData.Display.DisplayState> DisplaySettingsChanged;

        event EventHandler<InputMode> RequestFileInput;

        /// <summary>
        /// a command in the value being sent to warp
        /// </summary>
        event EventHandler<BridgeCommand> UpdateBridge;

        event EventHandler<DesignerCommandPreview> PreviewUpdated;

        DesignerCommandPreview GetPreviewEntities(RawPickData point);

        List<Guid> EntitiesSelected(IList<IDrawingEntity> selected);

        bool PointSelected(RawPickData point);

        /// <summary>
        /// Called when the mouse button is released while a command is active.
        /// Returns true if any state changed (triggering a UI overlay refresh).
        /// Override in commands that support drag/rubber-band selection.
        /// </summary>
        bool PreviewMouseUp(RawPickData point) => false;
        /// <summary>
        /// Returns a task because loading the chosen file may be asynchronous; the bool reports
        /// whether the file was accepted.
        /// </summary>
        Task<bool> FileSelected(string filePath, ProductFiles productFiles = null);

        bool StepComplete();

        /// <summary>
        /// Optional property schema for keyboard-driven parameter entry.
        /// Commands that union existing read-only properties classes
        /// implement this by declaring their value → HotKey mappings;
        /// the editor's Show Keys overlay and Alt+1..9 hotkey handler read from it.
        /// </summary>
        List<HotKey> HotKeys => new();

        /// <summary>
        /// Replaces the current command properties with the given values. Default is a no-op.
        /// Commands that support it should recreate their properties object and fire the matching
        /// <see cref="UpdateBridge"/> to resync the UI.
        /// </summary>
        void ApplyParameters(System.Collections.Generic.Dictionary<string, object> parameters) { }

        /// <summary>
        /// Restores command properties from a previously serialized props object.
        /// The default implementation serializes to JSON and dispatches through
        /// <see cref="ApplyParameters"/>, matching the HotKey selection path. Commands whose props
        /// carry non-parameter state — editor-populated records, parser caches, input areas,
        /// excluded geometry ids, etc. — override this to fire their narrow UpdateBridge directly
        /// so the runtime props stay brand-specific instead of round-tripping through JsonElement.
        /// </summary>
        void RestoreCommandProperties(Properties.BaseCmdProperties props)
        {
            // A null props object is ignored, so the command keeps its current properties.
            if (props is null) return;
            // Any serialization or ApplyParameters failure is only written to debug output and
            // swallowed, so a restore never stops the caller.
            try
            {
                // Serializing with the runtime type keeps the properties of the derived class, not
                // just those declared on BaseCmdProperties.
                var json = System.Text.Json.JsonSerializer.Serialize(props, props.GetType());
                // Values come back as System.Text.Json elements rather than their original types,
                // so ApplyParameters must convert each entry itself.
                var parameters = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                if (parameters is not null) ApplyParameters(parameters);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"RestoreCommandProperties ({Name}) failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds the preview for the given pick point without waiting for the pointer to move.
        /// </summary>
        void RefreshPreview(RawPickData pickPoint);

        /// <summary>
        /// Applies editor-level snap settings to the command's internal SnapManager.
        /// Called by the editor whenever the user changes global snap options.
        /// </summary>
        void ApplySnapSettings(SnapSettings settings);
    }

    /// <summary>
    /// Tells the editor which kind of input the active command waits for next, such as a point, a
    /// selection or a particular file type.
    /// </summary>
    public enum InputMode
    {
        None, Selection, Basepoint, Folder, IesFile, RevitExport, DesignerExport, GenericFile, OutputFile, LegacyFile,
        // The mode reported while no command is active.
        Inactive = None,
        // Names the designer's view (010) reads the same modes by.
        NoCommand = None,
        Selecting = Selection,
        EditGeometry = Selection,
        Point = Basepoint,
        GeometryInteraction = Basepoint,
        ExistingFolder = Folder,
        ProductSearch = IesFile,
        ExistingProjectFile = RevitExport,
        ExistingWarpFile = DesignerExport,
        ExistingFile = GenericFile,
        NewFile = OutputFile,
        VisualFile = LegacyFile
    }
}
