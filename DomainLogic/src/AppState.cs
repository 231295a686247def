/*
 * Connects the project data store, a single drawing state and a bridge service that carries
 * messages to and from the external calculation engine. The constructor attaches change
 * coordinators to the project data, creates the bridge and subscribes to its command, data and
 * crash events, settles what to do with an autosave left by an earlier session, and only then
 * builds the drawing state. Incoming data is routed by runtime type and payload type either to the
 * drawing state's parse methods or to audit handling. Incoming commands drive the EngineReady flag
 * and the engine error messages. Outbound commands from the drawing state pass through
 * UpdateBridge, and autosave outcomes wait in fields until the UI calls
 * FlushPendingAutosaveNotification and, if prompted, RespondToAutosave.
 */
using Microsoft.Extensions.Logging;
using Turbolift;
using Turbolift.WarpClasses;
using DomainData.DrawingEntity;
using DomainData.Project;
using CYRINO.Photom;
using Utilities;
using SydeRa.Interop;
using Units = DomainData.Project.Units;
using Mesh = DomainData.DrawingEntity.Mesh;
using DomainLogic.ChangeCoordinator;
using DomainLogic.Services;
using DomainLogic.WarpComms;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Audit;
using DomainLogic.DesignCommands;
using System.Diagnostics;
using System.Text;

namespace DomainLogic
{
    /// <summary>
    /// Only the constructor creates the drawing state, and the setter is private, so one drawing
    /// state serves the whole lifetime of an instance; the null checks on it elsewhere matter
    /// mainly for work done before the constructor finishes.
    /// </summary>
    public class AppState
    {
        private readonly ILogger Logger;
        private readonly IProjectData projectData;
        private readonly IBridgeService _bridgeService;

        /// <summary>
        /// The value is also passed to the drawing state when it is created, and it gates the
        /// diagnostic OnWarpComm events in ReceiveDataAsync and ReceiveCommand.
        /// </summary>
        public bool Debug
        {
            get => _bridgeService.Debug;
            set => _bridgeService.Debug = value;
        }

        private bool engineReady;
        /// <summary>
        /// True while a dirty session waits for the user's choice; only EvaluateAutosaveOnStartup
        /// sets it, and RespondToAutosave clears it.
        /// </summary>
        private bool _awaitingAutosaveResponse;
        /// <summary>
        /// Last commit time of the dirty session, passed with OnAutosaveDetected so the prompt can
        /// show it.
        /// </summary>
        private DateTime? _pendingAutosaveDetectedTimestamp;
        /// <summary>
        /// One-shot message that FlushPendingAutosaveNotification raises and then sets back to
        /// null.
        /// </summary>
        private string _pendingAutosaveNotificationMessage;
        /// <summary>
        /// One-shot restore request from the forceAutosaveRestore option, consumed by
        /// FlushPendingAutosaveNotification.
        /// </summary>
        private bool _pendingForceAutosaveRestore;
        /// <summary>
        /// When set, the next host document received first resets the project data and tells the
        /// drawing state, and the flag is cleared on that use.
        /// </summary>
        private bool _awaitingAutoSavePreprocess = false;
        public DisplayDrawingState drawingState { get; private set; } = null;

        /// <summary>
        /// These forwarders return empty defaults, or do nothing, when no drawing state exists.
        /// </summary>
        public CommandInfo[] GetCommandInfos()
        {
            return drawingState?.GetCommandInfos() ?? Array.Empty<CommandInfo>();
        }

        public List<HotKey> GetDefaultHotKeys()
        {
            return drawingState?.GetDefaultHotKeys() ?? new List<HotKey>();
        }

        public void ApplyHotKeys(List<HotKey> hotkeys)
        {
            drawingState?.ApplyHotKeys(hotkeys);
        }

        /// <summary>
        /// Raised by the EngineReady setter on each change, and also by a READY command that
        /// arrives while the engine is already ready.
        /// </summary>
        public event EventHandler<bool> OnEngineReadyChanged;
        public event EventHandler<string> OnCalcProgressChanged;
        public event EventHandler OnRequestClose;
        public event EventHandler<WarpCommData> OnWarpComm;
        public event EventHandler<int> OnVisualUserIdReceived;
        public event EventHandler<AuditResult[]> OnEngineAuditsReceived;
        public event EventHandler<string> OnEngineAuditsCleared;
        public event EventHandler<DateTime?> OnAutosaveDetected;
        public event EventHandler<string> OnAutosaveNotification;
        public event EventHandler OnBridgeCrashed;

        /// <summary>
        /// The logger must be non-null because the autosave methods call it without a null check.
        /// </summary>
        public AppState(
            IProjectData projectData,
            ILogger logger,
            bool debug,
            bool enableAutosaveRecovery = false,
            bool discardAutosave = false,
            bool forceAutosaveRestore = false)
        {
            this.projectData = projectData;

            // Coordinators are attached before anything else touches the project data, including
            // the resets that the autosave evaluation may perform.
            this.projectData.SetChangeCoordinators(CreateCoordinators());
            Logger = logger;
            _bridgeService = new BridgeService(logger);
            _bridgeService.Debug = debug;
            _bridgeService.CommandReceived += ReceiveCommand;
            _bridgeService.DataReceived += BridgeService_DataReceived;
            // Re-raises the bridge's diagnostic event with this object as the sender.
            _bridgeService.OnWarpComm += (_, data) => OnWarpComm?.Invoke(this, data);
            // The autosave decision runs before the drawing state is built, so a kept session's
            // meshes can supply the drawing id in GetOrCreateDrawingState.
            EvaluateAutosaveOnStartup(enableAutosaveRecovery, discardAutosave, forceAutosaveRestore);
            _bridgeService.BridgeCrashed += BridgeService_BridgeCrashed;

            GetOrCreateDrawingState();
        }

        /// <summary>
        /// A crash is handled like the other engine failures: readiness is cleared, the drawing
        /// state shows the error, and listeners get OnBridgeCrashed.
        /// </summary>
        internal void BridgeService_BridgeCrashed(object sender, EventArgs e)
        {
            Logger?.LogError("Bridge is not responding; treating as crashed");
            EngineReady = false;
            drawingState?.EngineError(
                "Visual Lighting lost orchestrator connection and cannot communicate with Revit or perform calculations.\r\nPlease return to Revit and restart Visual Lighting.",
                "Visual Orchestrator: Disconnected");
            OnBridgeCrashed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The checks are tried in order of precedence: recovery disabled, no dirty session, schema
        /// mismatch, discard flag, force flag, and finally the prompt. For example, with recovery
        /// enabled, a dirty session, matching schemas, discardAutosave false and
        /// forceAutosaveRestore true, nothing is reset and the restore happens on the next flush.
        /// </summary>
        private void EvaluateAutosaveOnStartup(bool enableAutosaveRecovery, bool discardAutosave, bool forceAutosaveRestore = false)
        {
            if (!enableAutosaveRecovery)
            {
                Logger.LogInformation("Autosave recovery disabled; starting fresh");
                projectData.ResetDatabase();
                return;
            }

            if (!projectData.HasDirtySession)
            {
                Logger.LogInformation("No dirty session detected; starting fresh");
                projectData.ResetDatabase();
                return;
            }

            // The ordinal comparison needs an exact match, so any difference in the version
            // strings, even in letter case alone, discards the autosave.
            if (!string.Equals(projectData.StoredSchemaVersion, projectData.CurrentSchemaVersion, StringComparison.Ordinal))
            {
                Logger.LogInformation("Dirty session detected, but schema mismatch (stored {Stored}, current {Current}); discarding autosave",
                    projectData.StoredSchemaVersion, projectData.CurrentSchemaVersion);
                projectData.ResetDatabase();
                _pendingAutosaveNotificationMessage = "Autosave from a previous version was discarded.";
                return;
            }

            if (discardAutosave)
            {
                Logger.LogInformation("Dirty session detected, but discardAutosave flag set; discarding autosave");
                projectData.ResetDatabase();
                return;
            }

            if (forceAutosaveRestore)
            {
                Logger.LogInformation("Dirty session detected; forceAutosaveRestore flag set, restoring automatically with no user prompt");
                _pendingForceAutosaveRestore = true;
                _pendingAutosaveNotificationMessage = "Previous session was automatically restored.";
                return;
            }

            // On the prompt path nothing is reset yet; the stored data stays until the user
            // answers.
            _awaitingAutosaveResponse = true;
            _pendingAutosaveDetectedTimestamp = projectData.LastCommitAt;
            Logger.LogInformation("Dirty session detected; awaiting user decision");
        }

        /// <summary>
        /// Steps run in a fixed order: pending message, then forced restore, then the prompt. The
        /// prompt flag is not cleared here, so each call raises OnAutosaveDetected again until
        /// RespondToAutosave is called.
        /// </summary>
        public void FlushPendingAutosaveNotification()
        {
            if (_pendingAutosaveNotificationMessage != null)
            {
                OnAutosaveNotification?.Invoke(this, _pendingAutosaveNotificationMessage);
                _pendingAutosaveNotificationMessage = null;
            }

            if (_pendingForceAutosaveRestore)
            {
                _pendingForceAutosaveRestore = false;
                RestoreAutosave();
            }

            if (_awaitingAutosaveResponse)
            {
                OnAutosaveDetected?.Invoke(this, _pendingAutosaveDetectedTimestamp);
            }
        }

        /// <summary>
        /// The answer is logged even when no prompt is pending, but it changes nothing in that
        /// case, so repeated or late answers are ignored.
        /// </summary>
        public void RespondToAutosave(bool shouldRestore)
        {
            Logger.LogInformation("User responded to autosave prompt: {ShouldRestore}", shouldRestore);
            if (!_awaitingAutosaveResponse)
                return;

            _awaitingAutosaveResponse = false;

            if (shouldRestore)
            {
                Logger.LogInformation("User chose to restore the autosave.");
                RestoreAutosave();
            }
            else
            {
                Logger.LogInformation("User chose to discard the autosave.");
                projectData.ResetDatabase();
                // The drawing state already exists by the time a user can answer, so it is told
                // about the reset so that it can follow the emptied data.
                drawingState?.NotifyProjectReset();
            }
        }

        /// <summary>
        /// Restoring keeps the stored data as it is and clears the undo history, so undo cannot
        /// step back past the restored session.
        /// </summary>
        private void RestoreAutosave()
        {
            Logger.LogInformation("Beginning restore of autosave session.");
            projectData.ClearUndoHistory();

            if (drawingState != null)
            {
                Logger.LogInformation("Restore complete");
            }
        }


        /// <summary>
        /// The drawing state is subscribed to UpdateBridge, and that is how its outbound commands
        /// reach the bridge.
        /// </summary>
        private void GetOrCreateDrawingState()
        {
            // Default drawing id is a dynamically generated guid
            var id = Guid.NewGuid();
            // If there are existing drawings, use the drawingId of the first one
            var existingDrawings = projectData
                .GetEntityType<Mesh>().FirstOrDefault();
            // With no stored meshes, for example after a reset, the freshly generated id is used.
            if (existingDrawings != null)
            {
                id = existingDrawings.DrawingId;
            }
            drawingState = CreateDrawingState(id);
            drawingState.OnUpdateBridge += UpdateBridge;
        }

        /// <summary>
        /// Settings are committed as a change that cannot be undone.
        /// </summary>
        public void ApplyUserSettings(ProjectSettings defaultSettings)
        {
            EntityChange settingsChanges = new()
            {
                IsUndoable = false,
            };

            // Keep upper and lower-level statics consistent as we load settings
            Units.SetIlluminanceUnit(defaultSettings.IlluminanceUnit);
            Units.SetLengthUnit(defaultSettings.LengthUnit);

            // The settings object is tracked as an added entity, so it goes through the same
            // commit path as other project changes.
            settingsChanges.TrackAdded(defaultSettings);
            projectData.CommitChange(settingsChanges);
        }

        private DisplayDrawingState CreateDrawingState(Guid id)
        {
            return new DisplayDrawingState(projectData, id, Debug);
        }

        public IProjectData GetProjectData()
        {
            return projectData;
        }

        /// <summary>
        /// Every coordinator is built on the same project data instance that receives the list.
        /// </summary>
        private List<IChangeCoordinator> CreateCoordinators()
        {
            return new List<IChangeCoordinator>
            {
                new ProductCoordinator(projectData),
                new GridStateCoordinator(projectData),
                new MaterialCoordinator(projectData),
                new SceneCoordinator(projectData),
            };
        }

        /// <summary>
        /// The setter raises OnEngineReadyChanged only when the value actually changes; setting the
        /// same value again is silent.
        /// </summary>
        public bool EngineReady
        {
            get => engineReady;
            internal set
            {
                if (engineReady != value)
                {
                    engineReady = value;
                    OnEngineReadyChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Forwards the pipe id and the wait option to the bridge service unchanged.
        /// </summary>
        public void StartPipes(Guid guid, bool wait = false)
        {
            _bridgeService.StartPipes(guid, wait);
        }

        /// <summary>
        /// The handler is async void, so exceptions are caught and logged here; an exception thrown
        /// after the first await would not reach the code that raised the event.
        /// </summary>
        private async void BridgeService_DataReceived(object sender, BridgeDataReceivedEventArgs e)
        {
            try
            {
                await ReceiveDataAsync(e.Data, e.PayloadType, e.Source);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error processing received data");
            }
        }

        /// <summary>
        /// Branches are tried in order, and the bool and string branches only see values that the
        /// earlier branches did not match. For example, a RENDERER payload that is a string is
        /// logged as a string and is not parsed. The debug event is raised after every branch.
        /// </summary>
        internal async Task ReceiveDataAsync(object data, WarpPayloadType payloadType, WarpComponent source)
        {
            if (data is WarpRevitDocument warpDocument)
            {
                if (_awaitingAutoSavePreprocess)
                {
                    _awaitingAutoSavePreprocess = false;
                    Logger?.LogInformation("resetting project data");
                    projectData.ResetDatabase();
                    drawingState?.NotifyProjectReset();
                }

                Logger?.LogInformation("Received warp document");
                // The reset above, if any, finishes before parsing, so the document is loaded into
                // emptied project data.
                await OpenWithRevitData(warpDocument);
            }
            else if (data is WarpDesignerDocument designerDocument)
            {
                Logger?.LogInformation("Received engine results");
                await UpdateCalcGridValues(designerDocument);
            }
            else if (payloadType == WarpPayloadType.RENDERER && data is RenderingOutput renderData)
            {
                await ParseRenderData(renderData);
            }
            else if (payloadType == WarpPayloadType.AUTH_RESULT && data is WarpAuthResult authResult)
            {
                Logger?.LogDebug("Received auth result: {Message}", authResult.Message);
                Logger?.LogDebug("Received auth token: {HasToken}", !string.IsNullOrEmpty(authResult.Token));
                Logger?.LogDebug("Received userId: {UserId}", authResult.UserId);
                // OnVisualUserIdReceived is raised only when UserId parses as an integer.
                if (int.TryParse(authResult.UserId, out int userId))
                {
                    OnVisualUserIdReceived?.Invoke(this, userId);
                }
                else
                {
                    Logger?.LogDebug("Received invalid visual user id");
                }
            }
            else if (payloadType == WarpPayloadType.AUDIT && data is List<WarpEngineAudit> auditAll)
            {
                Logger?.LogDebug("Received audit results with {IssueCount} issues", auditAll.Count);
                HandleEngineAudits(auditAll);
            }
            else if (payloadType == WarpPayloadType.AUDIT_CLEAR && data is WarpEngineAuditPhase auditPhase)
            {
                Logger?.LogDebug("Received clear audit msg for {Phase}", auditPhase);
                HandleEngineAuditClears(auditPhase);
            }
            else if (data is bool boolData)
            {
                Logger?.LogInformation("Received {BoolData} from {Source}",
                    boolData, source);
            }
            else if (data is string stringData)
            {
                Logger?.LogInformation("Received {StringData} [{PayloadType}] from {Source}",
                    stringData, payloadType, source);
            }
            else
            {
                Logger?.LogInformation("Received unexpected data [{PayloadType}] from {Source}",
                    payloadType, source);
            }

            if (Debug)
            {
                OnWarpComm?.Invoke(this, new WarpCommData()
                {
                    Type = "Receive Data",
                    Source = source.ToString()
                });
            }
        }

        /// <summary>
        /// The sender is the command itself, and only commands aimed at VISUAL are acted on; any
        /// other sender still produces a debug event, with null fields and an empty payload.
        /// </summary>
        internal void ReceiveCommand(object sender, EventArgs e)
        {
            Logger?.LogInformation("Received a command");
            PipeCommand warpCommand = null;
            if (sender is PipeCommand msg && msg.Target == WarpComponent.VISUAL)
            {
                warpCommand = msg;
                Logger?.LogInformation("Received {Command} from {Source}", msg.Command, msg.Source);
                switch (msg.Command)
                {
                    case WarpCommand.CLOSE:
                        OnRequestClose?.Invoke(this, EventArgs.Empty);
                        break;
                    case WarpCommand.PROGRESS:
                        // Progress text is decoded as UTF-8 and passed on unchanged.
                        if (warpCommand.PayloadType == WarpPayloadType.STRING && msg.Payload != null)
                        {
                            var status = Encoding.UTF8.GetString(msg.Payload);
                            Logger?.LogInformation("Status: {Status}", status);
                            OnCalcProgressChanged?.Invoke(this, status);
                        }
                        break;
                    case WarpCommand.AUTH_RESULT:
                        if (warpCommand.PayloadType == WarpPayloadType.AUTH_RESULT && msg.Payload != null)
                        {
                            var result = ByteArrayConverters.ToWarpAuthResult(msg.Payload);
                            Logger?.LogInformation("Auth Message: {Message}", result.Message);
                            Logger?.LogInformation("Auth Token: {HasToken}", !string.IsNullOrEmpty(result.Token));
                            // The user id is parsed from UserId, as on the AUTH_RESULT data
                            // path; one that is not an integer only logs and raises no event.
                            if (int.TryParse(result.UserId, out int userId))
                            {
                                OnVisualUserIdReceived?.Invoke(this, userId);
                            }
                            else
                            {
                                Logger?.LogDebug("STATUS:AUTHRESULT contained no valid visual user id");
                            }
                        }
                        else if (warpCommand.PayloadType == WarpPayloadType.LICENSE_RESULT && msg.Payload != null)
                        {
                            WarpLicenseResult lResult = ByteArrayConverters.ToWarpLicenseResult(msg.Payload);
                            Logger?.LogInformation("License status: {Status} IsSuccess: {IsSuccess}", lResult.Status, lResult.IsSuccess);
                        }
                        break;
                    case WarpCommand.READY:
                        // READY counts as ready unless it carries a bool payload saying otherwise.
                        bool isReady = true;
                        if (warpCommand.PayloadType == WarpPayloadType.BOOL && msg.Payload != null)
                        {
                            isReady = ByteArrayConverters.ToBool(msg.Payload);
                        }
                        Logger?.LogInformation("Engine ready received {IsReady}", isReady);
                        // The setter stays silent when readiness does not change, so a repeated
                        // ready is raised here. Trace: with EngineReady true and a true payload,
                        // this invoke fires once and the setter does nothing; with EngineReady
                        // false, the setter fires once instead.
                        if (EngineReady && isReady)
                        {
                            OnEngineReadyChanged?.Invoke(this, isReady);
                        }
                        EngineReady = isReady;
                        break;
                    // FAILED, DISCONNECT and ERROR all clear readiness and show an error; only
                    // FAILED and ERROR add the payload text to the message.
                    case WarpCommand.FAILED:
                        string op = string.Empty;
                        if (warpCommand.PayloadType == WarpPayloadType.STRING && msg.Payload != null)
                        {
                            op = ByteArrayConverters.ToString(msg.Payload);
                        }
                        Logger?.LogInformation("Engine Operation Failed: {Message}", op);
                        EngineReady = false;
                        drawingState?.EngineError("Operation failed!\r\n" + op, "Engine Operation Failed");
                        break;
                    case WarpCommand.DISCONNECT:
                        string disconnectOp = string.Empty;
                        if (warpCommand.PayloadType == WarpPayloadType.STRING && msg.Payload != null)
                        {
                            disconnectOp = ByteArrayConverters.ToString(msg.Payload);
                        }
                        Logger?.LogInformation("Engine disconnected: {Message}", disconnectOp);
                        EngineReady = false;
                        drawingState?.EngineError("Calculation process failed!\r\nVisual Lighting can no longer perform calculations.\r\nPlease return to Revit and restart Visual Lighting.", "Lighting Calculation: Disconnected");
                        break;
                    case WarpCommand.ERROR:
                        string opErr = string.Empty;
                        if (warpCommand.PayloadType == WarpPayloadType.STRING && msg.Payload != null)
                        {
                            opErr = ByteArrayConverters.ToString(msg.Payload);
                        }
                        Logger?.LogInformation("Engine error: {Message}", opErr);
                        EngineReady = false;
                        drawingState?.EngineError("Calculation error: " + opErr + "\r\nVisual Lighting can no longer perform calculations.\r\nPlease return to Revit and restart Visual Lighting.", "Lighting Calculation: Error");
                        break;
                    default:
                        Logger?.LogInformation("{Command} not yet implemented", msg.Command);
                        break;
                }
            }

            // The payload is decoded for the debug view only, and falls back to an empty array
            // when no handled command was received.
            var bytes = warpCommand?.Payload ?? [];
            var decodedString = Encoding.UTF8.GetString(bytes);

            if (Debug)
            {
                OnWarpComm?.Invoke(this, new WarpCommData()
                {
                    Type = "Receive Command",
                    Command = warpCommand?.Command.ToString(),
                    Source = warpCommand?.Source.ToString(),
                    Target = warpCommand?.Target.ToString(),
                    PayloadType = warpCommand?.PayloadType.ToString(),
                    Payload = decodedString
                });
            }
        }

        /// <summary>
        /// This and the two parse helpers below skip silently on a null payload or a missing
        /// drawing state.
        /// </summary>
        private async Task OpenWithRevitData(WarpRevitDocument warpDocument)
        {
            if (warpDocument == null || drawingState == null)
                return;

            await drawingState.ParseRevit(warpDocument);
        }

        private async Task UpdateCalcGridValues(WarpDesignerDocument warpDocument)
        {
            if (warpDocument == null || drawingState == null)
                return;

            await drawingState.ParseEngineResults(warpDocument);
        }

        private async Task ParseRenderData(RenderingOutput renderData)
        {
            if (renderData == null || drawingState == null)
                return;

            await (drawingState.ParseRenderOutput(renderData));
        }

        /// <summary>
        /// Audits are split by their severity cast to AuditLevel: ENGINE-level ones become engine
        /// error messages, and every other audit becomes an AuditResult.
        /// </summary>
        private void HandleEngineAudits(List<WarpEngineAudit> audits)
        {
            var criticalFailures = audits.Where(a => (AuditLevel)a.Severity == AuditLevel.ENGINE).ToList();
            if (criticalFailures.Count > 0)
            {
                // An ENGINE-level audit is a failure of the engine itself, so readiness is cleared
                // as on every other engine failure, until the engine reports ready again.
                EngineReady = false;
                foreach (var failure in criticalFailures)
                {
                    drawingState?.EngineError(failure.Message ?? "Calculation error", "Engine Audits");
                }
            }

            var payloadErrors = new List<AuditResult>();

            // Each result gets a bounding box around the entities it names, so the UI can locate
            // the issue.
            foreach (var a in audits.Where(a => (AuditLevel)a.Severity != AuditLevel.ENGINE))
            {
                var result = new AuditResult(CategoryConvert(a.PhaseCode),a.Message ?? "Missing message", Convert(a.Severity), a.EntityIDs);
                payloadErrors.Add(result);
                if (drawingState != null)
                {
                    // Drawing entities are looked up first, within this drawing only.
                    var entities = projectData.GetDrawingEntities(drawingState.DrawingId, a.EntityIDs.ToArray() ?? Array.Empty<Guid>());
                    if (entities.Any())
                    {
                        result.Boundary = new BoundingBox(entities.ToArray());
                    }
                    else 
                    {
                        // try the products collection directly 
                        var products = DomainLogic.Services.ProductSchedule.GetAllLocations(projectData).Where(x => a.EntityIDs.Contains(x.Id)).ToArray();
                        if (products.Any())
                        {
                            result.Boundary = new BoundingBox(products);
                        }
                    }
                    // The box is grown by 0.1 only when it is valid, so a result with no matching
                    // entities or products keeps no usable boundary.
                    if (result.Boundary != null && result.Boundary.IsValid)
                    {
                        result.Boundary.GrowByEpsilon(0.1);
                    }
                }
            }

            // The event is raised even when the list is empty, for example when every audit was
            // ENGINE-level.
            OnEngineAuditsReceived?.Invoke(this, payloadErrors.ToArray());
        }

        private void HandleEngineAuditClears(WarpEngineAuditPhase phase)
        {
            OnEngineAuditsCleared?.Invoke(this, CategoryConvert(phase));
        }

        /// <summary>
        /// CRITICAL maps to EXCEPTION, and any value not listed falls back to SUGGESTION.
        /// </summary>
        private static AuditSeverity Convert(WarpEngineAuditSeverity level)
        {
            return level switch
            {
                WarpEngineAuditSeverity.WARNING => AuditSeverity.WARNING,
                WarpEngineAuditSeverity.SUGGESTION => AuditSeverity.SUGGESTION,
                WarpEngineAuditSeverity.ERROR => AuditSeverity.ERROR,
                WarpEngineAuditSeverity.CRITICAL => AuditSeverity.EXCEPTION,
                _ => AuditSeverity.SUGGESTION
            };
        }
        /// <summary>
        /// Clear messages use the same mapping, so a clear for a phase names the same category as
        /// the results from that phase; unlisted phases become "Engine".
        /// </summary>
        private static string CategoryConvert(WarpEngineAuditPhase level)
        {
            return level switch
            {
                WarpEngineAuditPhase.PREPROCESSOR => "Preprocessor",
                WarpEngineAuditPhase.CALC => "Calculation",
                WarpEngineAuditPhase.MATERIAL => "Material Analysis",
                WarpEngineAuditPhase.RENDERER => "Renderer",
                _ => "Engine",
            };
        }


        /// <summary>
        /// Goes through UpdateBridge like the drawing state's commands; the reply can come back
        /// either as data or as an AUTH_RESULT command, and both paths parse the user id.
        /// </summary>
        public void RequestAuthorizationInfo()
        {
            UpdateBridge(null, new BridgeCommand()
            {
                Label = "Request Authorization Info",
                Command = WarpCommand.REQUESTDATA,
                Target = WarpComponent.Bridge,
                PayloadType = WarpPayloadType.AUTH_RESULT
            });
        }

        /// <summary>
        /// Readiness is cleared before sending, so the engine must report READY again after any of
        /// these commands.
        /// </summary>
        private void UpdateBridge(object sender, BridgeCommand e)
        {
            // Invalidate engine readiness for commands that may cause a restart.
            if ((e.Command == WarpCommand.START) ||
                (e.Command == WarpCommand.STOP) ||
                (e.Command == WarpCommand.END) ||
                (e.Command == WarpCommand.RESET))
            {
                EngineReady = false;
            }
            
            _bridgeService.SendCommand(e);
        }

        /// <summary>
        /// Announces the CLOSED status through the bridge service.
        /// </summary>
        public void SendClosed()
        {
            _bridgeService.BroadcastStatus(WarpStatus.CLOSED);
        }

        /// <summary>
        /// Exposes the bridge service created in the constructor.
        /// </summary>
        public IBridgeService BridgeService => _bridgeService;
    }
}
