/*
 * Runs a separate engine process over shared memory. It sends the engine commands, plus named
 * memory-mapped input buffers, through an IPC service, and turns the commands the engine writes
 * back into events. Each input operation follows the same steps: it asks a state machine whether
 * the action is allowed, serializes the document into a MemoryStream, copies that into a buffer
 * created by the shared MMFManager, resets the state machine flags for the matching engine status,
 * and sends the command with the buffer name. Results come back through the ReceivedCommand event
 * as buffer names; the handlers read those buffers, close them, update audit and model-state
 * flags, and raise EngineReturnedData. Dispose sends a close command first and then releases the
 * buffer manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading.Tasks;
using Serilog;
using Turbolift.EngineClasses;
using Turbolift.WarpClasses;
using SydeRa.Interop;
using WarpEngineUtilities;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Main manager class that coordinates engine operations
    /// </summary>
    internal class EngineManager : IDisposable, IAuditFlagResetter
    {
        #region Private Fields

        /// <summary>
        /// One manager owns every buffer created here, both outgoing input buffers and buffers the
        /// engine requests with CommandCodeEngineCreateMMF. Buffers are looked up and closed by the
        /// name it returns, and the manager itself is released only in Dispose.
        /// </summary>
        private readonly IMMFManager _mmfManager = new MMFManager();
        private string _workingDirectory = string.Empty;
        /// <summary>
        /// Built on the same IPC service, it decides which EngineAction is allowed and keeps the
        /// model-state and audit flags. The send methods reset these flags and the result handlers
        /// set them.
        /// </summary>
        private readonly EngineStateMachine _stateMachine;
        private readonly IEngineProcess _engineProcess;
        private readonly IIPC_MMF_Service _ipcMMF;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Passed to the engine process at start and written into the initialize-project input.
        /// </summary>
        private bool _isInDebug;
        private bool disposedValue;

        #endregion

        #region Public Events

        /// <summary>
        /// Single channel for decoded engine output; the command code tells subscribers how to cast
        /// data: a list of spatial elements, CalcResults, RenderingOutput, and for audits either a
        /// list of WarpEngineAudit or, when the list is empty, a WarpEngineAuditPhase.
        /// </summary>
        public event EventHandler<(EngineCommandCodes commandCode, object data)>? EngineReturnedData;
        public event EventHandler<string>? EngineOperationFailed;
        public event EventHandler<string>? EngineDisconnected;
        public event EventHandler<string>? ProgressMessageReceived;
        public event EventHandler<string>? IdleCommandReceived;

        #endregion

        #region Public Properties

        /// <summary>
        /// Read from shared memory on every get, so two reads in a row can differ while the engine
        /// is working.
        /// </summary>
        public MMFEngineStatus CurrentEngineStatus
        {
            get {
                return _ipcMMF.ReadEngineStatus();
            }
        }

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// The handlers are attached before the constructor returns, so engine commands and status
        /// updates can be handled as soon as the IPC service raises them, even before any operation
        /// has been started here.
        /// </summary>
        public EngineManager(IEngineProcess engineProcess, IIPC_MMF_Service mmfService, IFileSystem fileSystem, string workingDirectory, bool isInDebug, bool generateScratchFiles = false, bool testMode = false)
        {
            _stateMachine = new EngineStateMachine(mmfService);
            _engineProcess = engineProcess ?? throw new ArgumentNullException(nameof(engineProcess));
            _ipcMMF = mmfService ?? throw new ArgumentNullException(nameof(mmfService));
            _fileSystem = fileSystem;

            // The handlers run on whatever thread the service raises its events on, which is why
            // every log line carries the managed thread id.
            _ipcMMF.ReceivedCommand += ProcessEngineMMFCommand;
            _ipcMMF.StatusUpdated += ProcessEngineMMFStatusUpdate;
            _engineProcess.EngineProcessExited += EngineProcessClosed;

            _isInDebug = isInDebug;
            _workingDirectory = workingDirectory;
        }

        /// <summary>
        /// Only raises EngineDisconnected; no flags or buffers change here.
        /// </summary>
        private void EngineProcessClosed(object? sender, EventArgs e)
        {
            EngineDisconnected?.Invoke(this, "EngineManager: Engine disconnected");
            // Clean-up will be handled by the Engine Manager (client) Dispose method.
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when the state machine allows Cancel and SendCommand reports success;
        /// an exception from the send is logged and gives false.
        /// </summary>
        public bool CancelCurrentOperation()
        {
            if (IsActionAllowed(EngineAction.Cancel)) {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Cancelling current operation");
                try {
                    return _ipcMMF.SendCommand((int)EngineCommandCodes.CommandCodeCancelOperation);
                }
                catch (Exception ex) {
                    Log.Error(ex, $"EngineManager: Error cancelling operation");
                }
                return false;
            }
            else {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot cancel engine status: {CurrentEngineStatus}");
                return false;
            }
        }

        /// <summary>
        /// An engine that is not running counts as closed, so calling this again, or from Dispose
        /// after the process exited, returns true without any IPC. Otherwise it returns
        /// SendCommand's result and does not wait for the process to exit.
        /// </summary>
        public bool CloseEngine()
        {
            if (!_engineProcess.EngineIsRunning)
                return true;

            Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Closing engine");
            try {
                return _ipcMMF.SendCommand((int)EngineCommandCodes.CommandCodeEngineClose);
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error closing engine");
            }
            return false;
        }

        /// <summary>
        /// Every gated operation below goes through this check before it writes any buffer.
        /// </summary>
        public bool IsActionAllowed(EngineAction action)
            => _stateMachine.IsActionAllowed(action);

        public bool IsEngineRunning {
            get { 
                return _engineProcess.EngineIsRunning;
            }
        }

        /// <summary>
        /// Healthy means the process is running and the shared status is anything other than
        /// EngineStatusError; every wait loop here stops polling once this turns false.
        /// </summary>
        public bool IsEngineHealthy
        {
            get {
                return IsEngineRunning && !(_ipcMMF.ReadEngineStatus() == MMFEngineStatus.EngineStatusError);
            }
        }

        // Called by project, not engine manager
        public bool StartEngine(bool connectToExistingProcess)
        {
            // An engine that is already running is only logged; whether to proceed is decided by
            // the state machine check that follows.
            if (IsEngineRunning)
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Engine already running");

            if (!IsActionAllowed(EngineAction.Start)) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot start engine in current state: {CurrentEngineStatus}");
                return false;
            }

            try {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Starting engine");
                // The handshake handler passes true for connectToExistingProcess when an outside
                // process started the engine.
                _engineProcess.StartEngine(_ipcMMF, connectToExistingProcess, _isInDebug);

                // Blocking poll every 100 ms with no timeout: it ends when the status reaches
                // EngineIdle, or earlier if the process exits or reports an error. The calling
                // thread is held for the whole engine startup.
                while (IsEngineHealthy && (_ipcMMF!.ReadEngineStatus() != MMFEngineStatus.EngineIdle)) {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Waiting for engine to initialize...");
                    System.Threading.Thread.Sleep(100);
                }

                // Checked again because the loop also ends on an unhealthy engine; true means the
                // engine reached idle without reporting an error.
                if (IsEngineHealthy) {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Engine started successfully");
                    return true;
                }
                Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to start engine");
                return false;
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error starting engine");
                return false;
            }
        }

        // Called by project, not engine manager
        public async Task<bool> InitializeProjectMMF(WarpRevitDocument revitDoc, bool ignoreWaitForEngine = false)
        {
            // The state check comes before the null check, so a disallowed state is reported even
            // when the document is null as well.
            if (_stateMachine == null || !_stateMachine.IsActionAllowed(EngineAction.InitalizeProject)) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot initialize project in current state: {CurrentEngineStatus}");
                return false;
            }

            if (revitDoc == null) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot initialize project with null document");
                return false;
            }

            // mmfName starts as an empty string so the finally block has a value to pass even when
            // serialization throws before any buffer exists.
            MemoryMappedFile? mmf = null;
            string? mmfName = string.Empty;

            // Create the MMF for input
            try {
                using var inputStream = new MemoryStream();
                // The whole input is serialized into memory first; the byte count returned here
                // sizes the shared buffer, so it must cover everything written to inputStream or
                // the copy below cannot fit.
                long reservedBytesForInput = EngineMMF.WriteEngineInitializeProjectInput(inputStream, revitDoc, _isInDebug);

                mmfName = _mmfManager.CreateManagedMMF(reservedBytesForInput, MemoryMappedFileAccess.ReadWrite);
                mmf = _mmfManager.GetManagedMMF(mmfName ?? string.Empty);

                // Failed creation returns false, and the finally block still closes whatever name
                // came back.
                if (string.IsNullOrWhiteSpace(mmfName) || mmf == null) {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to create MMF for initialize project input.");
                    return false;
                }

                // Transfer input data to MMF
                using (var mmfStream = mmf.CreateViewStream()) {
                    // Writing leaves the position at the end; without this reset CopyTo would copy
                    // nothing.
                    inputStream.Position = 0; // Reset stream position after writing
                    inputStream.CopyTo(mmfStream);
                }

                // Update state machine
                _stateMachine.ResetFlagsForEngineStatus(MMFEngineStatus.EngineInitializingProject);

                // Send command to engine
                _ipcMMF!.SendCommand((int)EngineCommandCodes.CommandCodeInitializeProject, mmfName!);

                // Wait for operation to complete
                while (!ignoreWaitForEngine && _ipcMMF!.ReadEngineStatus() != MMFEngineStatus.EngineIdle) {
                    // Non-blocking 100 ms poll that stops on EngineIdle or an unhealthy engine.
                    // With ignoreWaitForEngine set, the loop is skipped and the flags below are
                    // read right after the command is sent.
                    await Task.Delay(100);

                    if (!IsEngineHealthy)
                        break;
                }

                // Update state machine (this is not ideal, 
                // but without a full redesign of the communication between 
                // the engine and the project is cannot be any other way (yet).
                _stateMachine.SetAuditFlag(
                    AuditFlags.AuditInitializePassed,
                    _stateMachine.GetModelStateFlag(ModelStateFlags.ModelInitialized_IPC));
                // By this point AuditInitializePassed has been set from ModelInitialized_IPC;
                // these lines log the three model flags as they stood when waiting ended.
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Exited InitializingProject wait loop:");
                Log.Debug($"   ModelInitialized {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelInitialized_IPC)}");
                Log.Debug($"   ModelSpatialDataProcessed {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelSpatialDataProcessed_Local)}");
                Log.Debug($"   ModelPreprocessed {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelPreprocessed_IPC)}");

                // Another 100 ms passes before the health check that decides the result, leaving a
                // short window for events still in flight.
                await Task.Delay(100);

                // The return value depends only on engine health, not on the audit flag set above.
                return IsEngineHealthy;
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error preparing initialize project data");
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the input buffer is
                // released once waiting ends or once the command is sent when waiting is skipped.
                _mmfManager.CloseManagedMMF(mmfName);
            }
            return false;
        }

        /// <summary>
        /// Converts each material's 0–255 colour channels to 0–1 floats and stores the reflectance
        /// the utility returns. Example: Red 255, Green 128, Blue 0 becomes 1.0, about 0.502 and
        /// 0.0. A conversion exception sets that material to 0 and the loop goes on, so only a null
        /// list returns false.
        /// </summary>
        public static bool ReflectanceCalc(List<WarpMaterial> materials)
        {
            if (materials == null) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Null materials list");
                return false;
            }

            // One array is reused for every material and refilled before each conversion.
            var rgb = new float[3];
            var defaultReflectance = 0f;
            var reflectance = defaultReflectance;
            foreach (var mat in materials) {
                rgb[0] = mat.Color.Red / 255f;
                rgb[1] = mat.Color.Green / 255f;
                rgb[2] = mat.Color.Blue / 255f;
                try {
                    WarpEngineUtilities.WarpEngineUtilities.ConvertRGBToReflectance(rgb, out reflectance);
                    mat.CalculatedReflectance = reflectance;
                }
                catch (Exception ex) {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error calculating material reflectance, setting to {defaultReflectance} (default) : {mat.VisualId}:{mat.Name}");
                    mat.CalculatedReflectance = defaultReflectance;
                }
            }
            return true;
        }

        // Called by project, not engine manager
        public async Task<bool> UpdateMaterialsMMF(WarpRevitDocument revitDoc, Dictionary<Guid, Guid> surfaceChangeList, bool ignoreWaitForEngine = false)
        {
            // Same flow as InitializeProjectMMF, except that the surface change map is serialized
            // together with the document.
            if (_stateMachine == null || !_stateMachine.IsActionAllowed(EngineAction.UpdateMaterials)) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot update materials in current state: {_ipcMMF.ReadEngineStatus()}");
                return false;
            }

            if (revitDoc == null) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot update materials with null document");
                return false;
            }

            MemoryMappedFile? mmf = null;
            string? mmfName = string.Empty;

            // Create the MMF for input
            try {
                using var inputStream = new MemoryStream();
                // Serializes the document and surface changes into memory; the returned byte count
                // sizes the shared buffer, as in the initialize path.
                long reservedBytesForInput = EngineMMF.WriteEngineUpdateMaterialsInput(inputStream, revitDoc, surfaceChangeList);

                mmfName = _mmfManager.CreateManagedMMF(reservedBytesForInput, MemoryMappedFileAccess.ReadWrite);
                mmf = _mmfManager.GetManagedMMF(mmfName ?? string.Empty);

                if (string.IsNullOrWhiteSpace(mmfName) || mmf == null) {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to create MMF for materials update input.");
                    return false;
                }

                // Transfer input data to MMF
                using (var mmfStream = mmf.CreateViewStream()) {
                    inputStream.Position = 0; // Reset stream position after writing
                    inputStream.CopyTo(mmfStream);
                }

                // Update state machine
                _stateMachine.ResetFlagsForEngineStatus(MMFEngineStatus.EngineUpdatingMaterials);

                // Send command to engine
                _ipcMMF!.SendCommand((int)EngineCommandCodes.CommandCodeUpdateMaterials, mmfName!);

                // Wait for operation to complete
                while (!ignoreWaitForEngine && _ipcMMF!.ReadEngineStatus() != MMFEngineStatus.EngineIdle) {
                    // Same polling as the initialize path: 100 ms steps, ending on EngineIdle or
                    // an unhealthy engine, and skipped when ignoreWaitForEngine is true.
                    await Task.Delay(100);

                    if (!IsEngineHealthy)
                        break;
                }

                // Update state machine (this is not ideal, 
                // but without a full redesign of the communication between 
                // the engine and the project is cannot be any other way (yet).
                _stateMachine.SetAuditFlag(
                    AuditFlags.AuditMaterialsPassed,
                    _stateMachine.GetModelStateFlag(ModelStateFlags.ModelInitialized_IPC));
                // AuditMaterialsPassed has just been set from ModelInitialized_IPC, the same model
                // flag the initialize path reads.
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Exited UpdatingMaterials wait loop:");
                Log.Debug($"   ModelInitialized {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelInitialized_IPC)}");
                Log.Debug($"   ModelSpatialDataProcessed {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelSpatialDataProcessed_Local)}");
                Log.Debug($"   ModelPreprocessed {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelPreprocessed_IPC)}");

                await Task.Delay(100);

                // As with initialization, success means only that the engine is still healthy
                // after the extra 100 ms.
                return IsEngineHealthy;
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error preparing material update data");
            }
            finally
            {
                _mmfManager.CloseManagedMMF(mmfName);
            }
            return false;
        }

        // Called by project, not engine manager
        public async Task<bool> PreprocessMMF(WarpRevitDocument revitDoc, bool ignoreWaitForEngine = false, bool waitForGeometry = false)
        {
            // Preprocessing is gated by its own EngineAction, and the status is read straight from
            // shared memory for the log line.
            if (_stateMachine == null || !_stateMachine.IsActionAllowed(EngineAction.Preprocess)) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot preprocess in current state: {_ipcMMF.ReadEngineStatus()}");
                return false;
            }

            if (revitDoc == null) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot preprocess with null document");
                return false;
            }

            MemoryMappedFile? mmf = null;
            string? mmfName = string.Empty;

            // Create the MMF for input
            try {
                using var inputStream = new MemoryStream();
                long reservedBytesForInput = EngineMMF.WriteEngineProjectInput(inputStream, revitDoc, ReadDebugConfigTestExceptionSetting());

                mmfName = _mmfManager.CreateManagedMMF(reservedBytesForInput, MemoryMappedFileAccess.ReadWrite);
                mmf = _mmfManager.GetManagedMMF(mmfName ?? string.Empty);

                if (string.IsNullOrWhiteSpace(mmfName) || mmf == null) {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to create MMF for preprocessing input.");
                    return false;
                }

                // Transfer input data to MMF
                using (var mmfStream = mmf.CreateViewStream()) {
                    inputStream.Position = 0; // Reset stream position after writing
                    inputStream.CopyTo(mmfStream);
                }

                // Update state machine
                _stateMachine.ResetFlagsForEngineStatus(MMFEngineStatus.EnginePreprocessing);

                // Send command to engine
                _ipcMMF.SendCommand((int)EngineCommandCodes.CommandCodePreprocess, mmfName!);

                // Wait for operation to complete
                while (!ignoreWaitForEngine &&
                    _ipcMMF.ReadEngineStatus() != MMFEngineStatus.EngineIdle &&
                    _stateMachine.GetModelStateFlag(ModelStateFlags.ModelSpatialDataProcessed_Local) == false
                    ) {
                    // Polls while the engine is not idle and ModelSpatialDataProcessed_Local is
                    // still false, so waiting ends as soon as either changes. Once
                    // ProcessSpatialDataResultCommand sets that flag, this method can return
                    // before the engine goes idle.
                    await Task.Delay(100);
                    if (!IsEngineHealthy) {
                        break;
                    }
                }
                // Unlike the initialize and materials paths, no audit flag is set after this loop
                // and no extra delay follows.
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Exited preprocessing wait loop:");
                Log.Debug($"   ModelInitialized {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelInitialized_IPC)}");
                Log.Debug($"   ModelSpatialDataProcessed {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelSpatialDataProcessed_Local)}");
                Log.Debug($"   ModelPreprocessed {_stateMachine.GetModelStateFlag(ModelStateFlags.ModelPreprocessed_IPC)}");

                return IsEngineHealthy;
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error preparing preprocessing data");
            }
            finally
            {
                // Closes the preprocessing input buffer on every exit, including after an early
                // return once spatial data has arrived.
                _mmfManager.CloseManagedMMF(mmfName);
            }
            return false;
        }
        /// <summary>
        /// Called from the command handler when the engine announces spatial data in a named
        /// buffer. The name is acknowledged first, then the buffer is read and closed, and
        /// ModelSpatialDataProcessed is set true even if the read failed. Subscribers are notified
        /// only when data was read, and the method always returns true.
        /// </summary>
        public bool ProcessSpatialDataResultCommand(string mmfName)
        {
            try {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Received SpatialDataResult command. MMF Name: {mmfName}");

                // Send result back to engine
                _ipcMMF.SendResult(mmfName);

                List<WarpEngineSpatialElement>? spatialDataOutput = null;
                try {
                    using var resultMMF = _mmfManager.GetManagedMMF(mmfName);
                    if (resultMMF == null) {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to open MMF with name {mmfName}");
                    }
                    else {
                        // Offset 0 with size 0 maps the whole buffer for reading.
                        using var resultStream = resultMMF.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
                        spatialDataOutput = EngineMMF.ReadSpatialDataOutput(resultStream);
                    }
                }
                catch (Exception ex) {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error reading spatial data result from MMF");
                }
                finally
                {
                    _mmfManager.CloseManagedMMF(mmfName);
                }
                // Set whether or not the read succeeded; the wait loop in PreprocessMMF watches
                // this flag to stop waiting.
                _stateMachine.SetModelStateFlag(LocalModelStateFlags.ModelSpatialDataProcessed, true);

                if (spatialDataOutput != null) {
                    // Forward data to subscribers
                    EngineReturnedData?.Invoke(this, (EngineCommandCodes.CommandCodeEnginespatialelementlist, spatialDataOutput));
                }
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error processing SpatialDataResult MMF command");
            }
            return true;
        }

        // Called by project, not engine manager
        public bool CombinedCalculateMMF(bool render, WarpRevitDocument revitDoc, WarpDesignerDocument designerDoc)
        {
            // Unlike the other operations this one does not wait. It returns right after sending,
            // and output arrives later through ProcessCalcResultCommand or
            // ProcessRenderResultCommand.
            if (_stateMachine == null || !_stateMachine.IsActionAllowed(EngineAction.Calculate)) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot calculate in current state: {_ipcMMF.ReadEngineStatus()}");
                return false;
            }

            if (designerDoc == null || revitDoc == null) {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Cannot calculate with null document");
                return false;
            }

            MemoryMappedFile? mmf = null;
            string? mmfName = string.Empty;

            // Create the MMF for calculation input
            try {
                using var inputStream = new MemoryStream();
                // The render flag is written into the input together with both documents.
                long reservedBytesForInput = EngineMMF.WriteEngineCombinedCalcInput(inputStream, render, designerDoc, revitDoc, ReadDebugConfigTestExceptionSetting());

                mmfName = _mmfManager.CreateManagedMMF(reservedBytesForInput, MemoryMappedFileAccess.ReadWrite);
                mmf = _mmfManager.GetManagedMMF(mmfName ?? string.Empty);

                if (string.IsNullOrWhiteSpace(mmfName) || mmf == null) {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to create MMF for calculation input.");
                    return false;
                }

                // Transfer input data to MMF
                using (var mmfStream = mmf.CreateViewStream()) {
                    inputStream.Position = 0; // Reset stream position after writing
                    inputStream.CopyTo(mmfStream);
                }

                // Update state machine
                _stateMachine.ResetFlagsForEngineStatus(MMFEngineStatus.EngineCalculating);

                // Send command to engine
                _ipcMMF!.SendCommand((int)EngineCommandCodes.CommandCodeExecuteCalc, mmfName!);

                // True here means only that the command went out while the engine was healthy; it
                // says nothing about the calculation result.
                return IsEngineHealthy;
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error preparing calculation scenario");
            }
            finally
            {
                // The input buffer is closed as soon as this method returns.
                _mmfManager.CloseManagedMMF(mmfName);
            }
            return false;
        }

        /// <summary>
        /// Same acknowledge, read, close and forward sequence as for spatial data, but no model
        /// flag changes. A failed read raises no event and still returns true.
        /// </summary>
        public bool ProcessCalcResultCommand(string mmfName)
        {
            try {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Received CalcResult command. MMF Name: {mmfName}");

                // Send result back to engine
                _ipcMMF.SendResult(mmfName);

                CalcResults? calcOutput = null;
                try {
                    using var resultMMF = _mmfManager.GetManagedMMF(mmfName);
                    if (resultMMF == null) {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to open MMF with name {mmfName}");
                    }
                    else {
                        using var resultStream = resultMMF.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
                        calcOutput = EngineMMF.ReadEngineCalcOutput(resultStream);
                    }
                }
                catch (Exception ex) {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error reading calc result from MMF");
                }
                finally
                {
                    _mmfManager.CloseManagedMMF(mmfName);
                }
                if (calcOutput != null) {
                    // Forward data to subscribers
                    EngineReturnedData?.Invoke(this, (EngineCommandCodes.CommandCodeCalcresult, calcOutput));
                }
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error processing CalcResult MMF command");
            }
            return true;
        }

        /// <summary>
        /// Private and reached only through the command handler; it forwards RenderingOutput under
        /// CommandCodeRenderoutput.
        /// </summary>
        private bool ProcessRenderResultCommand(string mmfName) // Called by project, not engine manager
        {
            try {
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Received RenderResult command. MMF Name: {mmfName}");

                // Send result back to engine
                _ipcMMF.SendResult(mmfName);

                RenderingOutput? renderOutput = null;
                try {
                    using var resultMMF = _mmfManager.GetManagedMMF(mmfName);
                    if (resultMMF == null) {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to open MMF with name {mmfName}");
                    }
                    else {
                        using var resultStream = resultMMF.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
                        renderOutput = EngineMMF.ReadEngineRenderResult(resultStream);
                    }
                }
                catch (Exception ex) {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error reading render result from MMF");
                }
                finally
                {
                    _mmfManager.CloseManagedMMF(mmfName);
                }

                if (renderOutput != null) {
                    // Forward data to subscribers
                    EngineReturnedData?.Invoke(this, (EngineCommandCodes.CommandCodeRenderoutput, renderOutput));
                }
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error processing RenderResult MMF command");
            }
            return true;
        }

        /// <summary>
        /// The buffer name comes from CommandString, and command.EngineStatus decides which phase
        /// the audits belong to. A failed read leaves the list empty, which is then handled like a
        /// clean audit.
        /// </summary>
        public bool ProcessAuditResultCommand(MMFCommand command) // Called by project, not engine manager
        {
            try {
                string mmfName = command.CommandString;
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Received AuditResult command. MMF Name: {mmfName}");

                // Send result back to engine
                _ipcMMF.SendResult(mmfName);

                List<WarpEngineAudit> auditResults = new();
                try {
                    using var resultMMF = _mmfManager.GetManagedMMF(mmfName);
                    if (resultMMF == null) {
                        Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to open MMF with name {mmfName}");
                    }
                    else {
                        using var resultStream = resultMMF.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
                        auditResults = EngineMMF.ReadEngineAuditOutput(resultStream);
                    }
                }
                catch (Exception ex) {
                    Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error reading audit result from MMF");
                }
                finally
                {
                    _mmfManager.CloseManagedMMF(mmfName);
                }

                // Flags are updated before subscribers are notified, so their handlers see the new
                // audit flags.
                UpdateAuditState(command.EngineStatus, auditResults);

                // Sent to subscribers as string with engine phase code
                if (auditResults.Count == 0) {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Audit Results were empty, sending AuditClear");
                    EngineReturnedData?.Invoke(this, (EngineCommandCodes.CommandCodeAuditresult, GetAuditPhaseForEngineStatus(command.EngineStatus)));
                }
                else {
                    Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Sending {auditResults.Count} Audit results");
                    EngineReturnedData?.Invoke(this, (EngineCommandCodes.CommandCodeAuditresult, auditResults));
                }
            }
            catch (Exception ex) {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] EngineManager: Error processing AuditResult MMF command");
            }
            return true;
        }

        /// <summary>
        /// Project initialization and preprocessing both map to PREPROCESSOR; any other status,
        /// idle included, gives the enum's zero value.
        /// </summary>
        internal static WarpEngineAuditPhase GetAuditPhaseForEngineStatus(MMFEngineStatus engineStatus)
        {
            return engineStatus switch {
                MMFEngineStatus.EngineInitializingProject => WarpEngineAuditPhase.PREPROCESSOR,
                MMFEngineStatus.EngineUpdatingMaterials => WarpEngineAuditPhase.MATERIALS,
                MMFEngineStatus.EnginePreprocessing => WarpEngineAuditPhase.PREPROCESSOR,
                MMFEngineStatus.EngineCalculating => WarpEngineAuditPhase.CALCULATION,
                MMFEngineStatus.EngineRendering => WarpEngineAuditPhase.RENDERER,
                _ => 0,
            };
        }

        /// <summary>
        /// Starts with every stage marked as passed and folds all audits into pass values and reset
        /// marks. It then writes back only the flag for the current status and resets each marked
        /// stage once. Resets wait until the loop ends so one audit's reset cannot interfere with
        /// later audits.
        /// </summary>
        private void UpdateAuditState(MMFEngineStatus engineStatus, List<WarpEngineAudit> audits)
        {
            var auditResults = new Dictionary<AuditFlags, bool> {
                [AuditFlags.AuditInitializePassed] = true,
                [AuditFlags.AuditMaterialsPassed] = true,
                [AuditFlags.AuditPreprocessPassed] = true,
                [AuditFlags.AuditCalculatePassed] = true,
                [AuditFlags.AuditRenderPassed] = true
            };
            // Stages that must run again; rendering has no entry, so no audit makes this method
            // reset the render stage.
            var resetFlags = new Dictionary<MMFEngineStatus, bool> {
                [MMFEngineStatus.EngineInitializingProject] = false,
                [MMFEngineStatus.EngineUpdatingMaterials] = false,
                [MMFEngineStatus.EnginePreprocessing] = false,
                [MMFEngineStatus.EngineCalculating] = false
            };

            // Audits whose severity is neither EXCEPTION nor CRITICAL change nothing.
            foreach (var audit in audits) {
                if (audit.Severity == WarpEngineAuditSeverity.EXCEPTION) {
                    // Stall the client thread and send the "EngineAuditResultsError" code
                    // where message text is the Audit-CalcStep-Severity-ExceptionMessage code,
                    // e.g. "3-1-4-SpatialUnsupported". The main application can then look up 
                    // the error message text and layout combination form the Audit-CalcStep-Severity code.

                    Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Received exception audit from engine. Code: {audit.EngineCode} EngineStatus: {engineStatus} Message: {audit.Message}");
                    // An EXCEPTION fails the current phase's own flag and marks that phase for
                    // reset; during rendering only the render flag fails, and nothing is reset.
                    switch (engineStatus) {
                        case MMFEngineStatus.EngineInitializingProject:
                            auditResults[AuditFlags.AuditInitializePassed] = false;
                            resetFlags[MMFEngineStatus.EngineInitializingProject] = true;
                            break;
                        case MMFEngineStatus.EngineUpdatingMaterials:
                            auditResults[AuditFlags.AuditMaterialsPassed] = false;
                            resetFlags[MMFEngineStatus.EngineUpdatingMaterials] = true;
                            break;
                        case MMFEngineStatus.EnginePreprocessing:
                            auditResults[AuditFlags.AuditPreprocessPassed] = false;
                            resetFlags[MMFEngineStatus.EnginePreprocessing] = true;
                            break;
                        case MMFEngineStatus.EngineCalculating:
                            auditResults[AuditFlags.AuditCalculatePassed] = false;
                            resetFlags[MMFEngineStatus.EngineCalculating] = true;
                            break;
                        case MMFEngineStatus.EngineRendering:
                            auditResults[AuditFlags.AuditRenderPassed] = false;
                            // Don't reset calculation yet, Render mode might include pre-calculations.
                            break;
                        default:
                            Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: UpdateAuditState received unexpected engine status {engineStatus}");
                            break;
                    }
                }
                else if (audit.Severity == WarpEngineAuditSeverity.CRITICAL) {
                    // Continue client operation but record state and send the "EngineAuditResultsError"
                    // code with the Audit-CalcStep-Severity-ExceptionMessage code, as above.

                    // Don't handle Preprocessing severity here - seems unlikely to be critical in that phase
                    // However more critical warnings may be recorded at some point.

                    Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Received critical audit from engine. Code: {audit.EngineCode} Message: {audit.Message}");
                    // CRITICAL audits count only while calculating or rendering, and then the
                    // audit's ResolutionPhaseCode decides what fails. Example: a critical RENDERER
                    // audit during EngineRendering fails both render and calculate and marks
                    // calculation for reset; one with MATERIALS fails initialization and marks it
                    // for reset.
                    switch (engineStatus) {
                        case MMFEngineStatus.EngineCalculating:
                        case MMFEngineStatus.EngineRendering:
                            switch (audit.ResolutionPhaseCode) {
                                case WarpEngineAuditPhase.CALCULATION:
                                    auditResults[AuditFlags.AuditCalculatePassed] = false;
                                    resetFlags[MMFEngineStatus.EngineCalculating] = true;
                                    break;
                                case WarpEngineAuditPhase.RENDERER:
                                    auditResults[AuditFlags.AuditRenderPassed] = false;
                                    auditResults[AuditFlags.AuditCalculatePassed] = false;
                                    resetFlags[MMFEngineStatus.EngineCalculating] = true;
                                    break;
                                default:
                                    auditResults[AuditFlags.AuditInitializePassed] = false;
                                    resetFlags[MMFEngineStatus.EngineInitializingProject] = true;
                                    break;
                            }
                            break;
                    }
                }
                // Cannot reset the engine yet, since this may change other pass values,
                // and reset would be too destructive. All values need to be processed first.
                // A change to how reset works, like a singular reset operation or a cascading effect
                // might be worth considering.
            }

            // Only the flag of the current status is written. A failure recorded for another
            // stage, such as AuditInitializePassed set false while calculating, reaches the state
            // machine only through the resets below.
            switch (engineStatus) {
                case MMFEngineStatus.EngineInitializingProject:
                    _stateMachine.SetAuditFlag(AuditFlags.AuditInitializePassed, auditResults[AuditFlags.AuditInitializePassed]);
                    break; 
                case MMFEngineStatus.EngineUpdatingMaterials:
                    _stateMachine.SetAuditFlag(AuditFlags.AuditMaterialsPassed, auditResults[AuditFlags.AuditMaterialsPassed]);
                    break;
                case MMFEngineStatus.EnginePreprocessing:
                    _stateMachine.SetAuditFlag(AuditFlags.AuditPreprocessPassed, auditResults[AuditFlags.AuditPreprocessPassed]);
                    break;
                case MMFEngineStatus.EngineCalculating:
                    _stateMachine.SetAuditFlag(AuditFlags.AuditCalculatePassed, auditResults[AuditFlags.AuditCalculatePassed]);
                    break;
                case MMFEngineStatus.EngineRendering:
                    _stateMachine.SetAuditFlag(AuditFlags.AuditRenderPassed, auditResults[AuditFlags.AuditRenderPassed]);
                    break;
            }

            // Each marked stage is reset once, however many audits marked it.
            foreach (var reset in resetFlags) {
                if (reset.Value)
                    _stateMachine.ResetFlagsForEngineStatus(reset.Key);
            }
        }

        /// <summary>
        /// Each status with a payload is forwarded as formatted text to ProgressMessageReceived; no
        /// flags change here.
        /// </summary>
        private void ProcessEngineMMFStatusUpdate(object? sender, MMFStatusEventArgs e) // Called by project, not engine manager
        {
            var status = e.Status;
            if (status != null) {
                var debugMessage = $"Engine Status Code: {status.StatusCode} Progress: {status.Progress} Message: {status.Message}";
                Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Processing {debugMessage}");
                ProgressMessageReceived?.Invoke(this, debugMessage);
            }
        }

        /// <summary>
        /// Dispatches commands the engine writes. The handshake, create-buffer, idle and unknown
        /// cases reply through SendResult here or in ProcessEngineIdleCommand, and the result cases
        /// reply inside their own handlers. A null command is ignored.
        /// </summary>
        private void ProcessEngineMMFCommand(object? sender, MMFCommandEventArgs e) // Called by project, not engine manager
        {
            var command = e.Command;
            if (command != null) {
                // CommandCode is the code the engine wrote in its command region (MMFEngineCommand).
                switch (command.CommandCode) {
                    case (int)EngineCommandCodes.CommandCodeEngineHandshake:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Received EngineHandshake command");
                        // The reply carries the handshake value before any start attempt is made.
                        _ipcMMF.SendResult(command.CommandValue.ToString());

                        // In the case where some outside process starts the engine (e.g. a console app), the 
                        // engine process may not exist yet, or it might have been closed due to not recognizing
                        // the connection as part of the host process.
                        //
                        // Therefore, this method ensures the engine exists or attempts to start it before subsequent
                        // commands are sent to the engine.
                        //
                        // So the engine may be started at a time after this method returns, and the handshake might be lost.
                        //
                        // Do not rely on this handshake to ensure the engine is started, and expect attempts to send 
                        // commands to the engine to fail (initially) or be queued.

                        if (!_engineProcess.EngineIsRunning) {
                            // The handshake value becomes the client id before the engine is
                            // started in connect-to-existing mode.
                            _ipcMMF.ClientId = (int)command.CommandValue;
                            StartEngine(true);
                        }
                        break;
                    case (int)EngineCommandCodes.CommandCodeEngineCreateMMF:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Received EngineCreateMMF command. Requested size: {command.CommandValue}");
                        // The size the engine asked for comes in CommandValue; the reply carries
                        // the new buffer's name, and a null name means no reply is sent.
                        var newMmfName = _mmfManager.CreateManagedMMF(command.CommandValue, MemoryMappedFileAccess.ReadWrite);
                        if (newMmfName == null) {
                            Log.Error($"[{Environment.CurrentManagedThreadId}] EngineManager: Failed to create MMF with name {newMmfName}");
                            return;
                        }
                        _ipcMMF.SendResult(newMmfName);
                        break;
                    case (int)EngineCommandCodes.CommandCodeReflectanceResult:
                        // Only logged; no acknowledgement is sent for this code.
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Received deprecated EngineReflectancesResult command.");
                        break;
                    // For all four result cases CommandString holds the name of the buffer to
                    // read.
                    case MMFEngineCommand.EngineSpatialDataResult:
                        // Deserialize spatial data from MMF and forward to subscribers
                        ProcessSpatialDataResultCommand(command.CommandString);
                        break;
                    case MMFEngineCommand.EngineCalcResult:
                        // Deserialize calc result from MMF and forward to subscribers
                        ProcessCalcResultCommand(command.CommandString);
                        break;
                    case MMFEngineCommand.EngineRenderResult:
                        // Deserialize render output from MMF and forward to subscribers
                        ProcessRenderResultCommand(command.CommandString);
                        break;
                    case MMFEngineCommand.EngineAuditResult:
                        // Deserialize audit result from MMF and forward to subscribers
                        ProcessAuditResultCommand(command);
                        break;
                    case (int)EngineCommandCodes.CommandCodeEngineIdle:
                        Log.Debug($"[{Environment.CurrentManagedThreadId}] EngineManager: Received EngineIdle command.");
                        ProcessEngineIdleCommand(command);
                        break;
                    default:
                        Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineManager: Received unknown command {command.CommandCode}.");
                        // Unknown codes still get a reply with their command value.
                        _ipcMMF.SendResult(command.CommandValue.ToString());
                        break;
                }
            }
        }

        // Called by both project and engine managers
        internal void ProcessEngineIdleCommand(MMFCommand command)
        {
            // The reply is sent before IdleCommandReceived is raised with the command text.
            _ipcMMF.SendResult(command.CommandValue.ToString());
            IdleCommandReceived?.Invoke(this, command.CommandString);
        }


        /// <summary>
        /// Lets callers reset one stage's flags directly, without waiting for an audit; the
        /// IAuditFlagResetter method passes its code through here.
        /// </summary>
        internal void ForceResetFlagsForEngineStatus(MMFEngineStatus engineStatus)
        {
            _stateMachine.ResetFlagsForEngineStatus(engineStatus);
        }

        /// <summary>
        /// Sets the state machine's passing flags for the given status directly, with no engine
        /// command.
        /// </summary>
        internal void ForcePassingFlagsForEngineStatus(MMFEngineStatus engineStatus)
        {
            _stateMachine.SetPassingFlagsForEngineStatus(engineStatus);
        }

        /// <summary>
        /// ProjectManager hands over the engine status code of the stage that must run again.
        /// </summary>
        void IAuditFlagResetter.ForceResetFlags(int engineStatusCode)
            => ForceResetFlagsForEngineStatus((MMFEngineStatus)engineStatusCode);

        /// <summary>
        /// Read-only access to one audit flag kept by the state machine.
        /// </summary>
        internal bool GetEngineAuditFlag(AuditFlags auditFlag)
            => _stateMachine.GetAuditFlag(auditFlag);

        /// <summary>
        /// disposedValue makes repeat calls do nothing. Only the disposing path sends the close
        /// command and releases every buffer the manager still holds.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue) {
                disposedValue = true;
                if (disposing) {
                    CloseEngine();
                    _mmfManager?.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Always disposes managed resources and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private Methods


        private int? ReadDebugConfigTestExceptionSetting()
        {
            return null;
        }
#endregion


    }
}
