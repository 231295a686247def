using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Contains Ipc state flags and methods to read, set and check if commands are allowed
    /// </summary>
    internal class EngineStateMachine
    {
        private IIPC_MMF_Service _ipc;

        /// <summary>
        /// Actions missing from this map need no model flags; every flag listed for an action must
        /// be true.
        /// </summary>
        private readonly Dictionary<EngineAction, List<ModelStateFlags>> _requiredModelStateFlags;

        /// <summary>
        /// Actions missing from this map are always refused by IsActionAllowed.
        /// </summary>
        private readonly Dictionary<EngineAction, List<MMFEngineStatus>> _allowedActions;

        // Flags for engine state, the engine may not respond to a status 
        // change to a model in a new state if the user skips a step
        private readonly Dictionary<AuditFlags, bool> _auditFlags = new();
        /// <summary>
        /// Only local flags are stored here; IPC flags are read from shared memory on each query.
        /// </summary>
        private readonly Dictionary<ModelStateFlags, bool> _engineStateFlags = new();

        public EngineStateMachine(IIPC_MMF_Service ipc)
        {
            _ipc = ipc;

            // Create the mappings of what model states allow actions 
            _requiredModelStateFlags = InitializeRequiredModelStateFlags();

            // Both maps are fixed after construction; only the flag dictionaries change later.
            _allowedActions = InitializeAllowedActions();

            // Set the initial state
            InitializeAuditFlags();
            InitializeModelStateFlags();
        }

        #region AuditFlags

        private void InitializeAuditFlags()
        {
            // Initialize all audit flags to false at the start of each process when the engine changes status
            SetAuditFlag(AuditFlags.AuditInitializePassed, false); // Model is loaded from file, all steps after need to re-run regardless
            SetAuditFlag(AuditFlags.AuditMaterialsPassed, false);
            SetAuditFlag(AuditFlags.AuditPreprocessPassed, false);
            SetAuditFlag(AuditFlags.AuditCalculatePassed, false);
            SetAuditFlag(AuditFlags.AuditRenderPassed, false);
        }

        internal void SetAuditFlag(AuditFlags key, bool newValue) => _auditFlags[key] = newValue;
        /// <summary>
        /// An audit flag never set reads as false.
        /// </summary>
        internal bool GetAuditFlag(AuditFlags key) => _auditFlags.GetValueOrDefault(key);

        #endregion

        #region Model State Flags

        private void InitializeModelStateFlags()
        {
            // Local flags start false, so on a new instance ModelSpatialDataProcessed is not yet
            // reported.
            SetModelStateFlag(LocalModelStateFlags.ModelSpatialDataProcessed, false);
        }

        internal void SetModelStateFlag(LocalModelStateFlags key, bool newValue)
        {
            // Only mapped local flags can be set; an IPC flag cannot be written here, and an
            // unmapped key throws.
            ModelStateFlags modelState = key switch
            {
                LocalModelStateFlags.ModelSpatialDataProcessed => ModelStateFlags.ModelSpatialDataProcessed_Local,
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, $"No {nameof(ModelStateFlags)} mapping defined for {key}")
            };

            _engineStateFlags[modelState] = newValue;
        }

        internal bool GetModelStateFlag(ModelStateFlags key)
        {
            // These two values are read from the IPC and should be updated upon reading
            // The rest of the values are local state flags stored in memory
            return key switch
            {
                ModelStateFlags.ModelInitialized_IPC => _ipc.ReadModelState().ModelInitialized,
                ModelStateFlags.ModelPreprocessed_IPC => _ipc.ReadModelState().ModelPreprocessed,
                _ => _engineStateFlags.GetValueOrDefault(key)
            };
        }

        #endregion

        #region Allowed Actions

        /// <summary>
        /// Defines preconditions for an action in the engine by what model state flags the engine must have
        /// </summary>
        /// <returns>Dictionary of commands</returns>
        private static Dictionary<EngineAction, List<ModelStateFlags>> InitializeRequiredModelStateFlags()
        {
            return new Dictionary<EngineAction, List<ModelStateFlags>>
            {
                // Actions not listed here don't require any project state
                { EngineAction.Preprocess, [ModelStateFlags.ModelInitialized_IPC] },
                { EngineAction.Calculate, [ModelStateFlags.ModelInitialized_IPC] },
                { EngineAction.Run, [ModelStateFlags.ModelInitialized_IPC, ModelStateFlags.ModelPreprocessed_IPC] }
            };
        }

        /// <summary>
        /// Creates a dictionary of required engine statuses for actions issued on the client 
        /// </summary>
        /// <returns>Dictionary of commands</returns>
        private static Dictionary<EngineAction, List<MMFEngineStatus>> InitializeAllowedActions()
        {
            return new Dictionary<EngineAction, List<MMFEngineStatus>>
            {
                { EngineAction.Start, [MMFEngineStatus.EngineNotStarted]},
                { EngineAction.IsBusy, [MMFEngineStatus.EngineIdle]},
                { EngineAction.Ping, [MMFEngineStatus.EngineIdle]},
                { EngineAction.InitalizeProject, [MMFEngineStatus.EngineIdle] },
                { EngineAction.Calculate, [MMFEngineStatus.EngineIdle] },
                { EngineAction.Run, [MMFEngineStatus.EngineIdle] },
                { EngineAction.Preprocess, [MMFEngineStatus.EngineIdle] },
                { EngineAction.Cancel, [MMFEngineStatus.EnginePreprocessing, MMFEngineStatus.EngineCalculating, MMFEngineStatus.EngineUpdatingMaterials, MMFEngineStatus.EngineRendering] },
                { EngineAction.UpdateMaterials, [MMFEngineStatus.EngineIdle] }
            };
        }

        /// <summary>
        /// Checks whether an action is allowed in the current engine status and model state
        /// </summary>
        public bool IsActionAllowed(EngineAction action)
        {
            // The status is read once and used for the whole check, so a change during the call is
            // not seen.
            var engineStatus = _ipc.ReadEngineStatus();

            // Check the engine process is running in the right state for this method
            if (!_allowedActions.TryGetValue(action, out List<MMFEngineStatus>? requiredStatuses))
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineState: Action {action} has no defined required engine statuses.");
                return false;
            }
            else if (!_allowedActions[action].Contains(engineStatus))
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineState: Action {action} is not allowed in {engineStatus}");
                return false;
            }

            // Then check the specific model state flags
            if (_requiredModelStateFlags.TryGetValue(action, out List<ModelStateFlags>? requiredFlags)
                && !requiredFlags.All(flag => GetModelStateFlag(flag)))
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineState: Action {action} requires flags {string.Join(", ", requiredFlags)} to be true, but they are not");
                return false;
            }

            return true;
        }

        internal void ResetFlagsForEngineStatus(MMFEngineStatus engineStatus)
        {
            // Meant to be called when the engine status switches to be in sync with the engine
            // Note that these changes also happen when the engine status is changed from the engine
            // so these are generic flags only, no mapping can be created
            switch (engineStatus)
            {
                // Saving, idle, initializing and not-started all clear every audit flag, so
                // nothing counts as passed after them.
                case MMFEngineStatus.EngineSaving:
                case MMFEngineStatus.EngineIdle:
                case MMFEngineStatus.EngineInitializingProject:
                case MMFEngineStatus.EngineNotStarted:
                    {
                        InitializeAuditFlags();
                        break;
                    }

                case MMFEngineStatus.EngineClosing:
                case MMFEngineStatus.EngineStarting:
                case MMFEngineStatus.EngineStopping:
                    // Closing, starting and stopping leave all flags as they are.
                    break;

                case MMFEngineStatus.EngineUpdatingMaterials:
                    {
                        // Each busy status clears its own step and every later step, while earlier
                        // steps keep their value.
                        SetAuditFlag(AuditFlags.AuditMaterialsPassed, false);
                        SetAuditFlag(AuditFlags.AuditCalculatePassed, false);
                        SetAuditFlag(AuditFlags.AuditRenderPassed, false);
                        break;
                    }

                case MMFEngineStatus.EnginePreprocessing:
                    {
                        // Preprocessing also clears the local spatial-data flag, since it is being
                        // rebuilt.
                        SetModelStateFlag(LocalModelStateFlags.ModelSpatialDataProcessed, false);
                        SetAuditFlag(AuditFlags.AuditPreprocessPassed, false);
                        SetAuditFlag(AuditFlags.AuditCalculatePassed, false);
                        SetAuditFlag(AuditFlags.AuditRenderPassed, false);
                        break;
                    }

                case MMFEngineStatus.EngineCalculating:
                    {
                        SetAuditFlag(AuditFlags.AuditCalculatePassed, false);
                        SetAuditFlag(AuditFlags.AuditRenderPassed, false);
                        break;
                    }

                case MMFEngineStatus.EngineRendering:
                    {
                        SetAuditFlag(AuditFlags.AuditRenderPassed, false);
                        break;
                    }

                default:
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineState: Unknown EngineStatus {engineStatus}, no flags reset");
                    break;
            }
        }

        /// <summary>
        /// Meant to be called when the engine status switches to be in sync with the engine
        /// Note that these changes also happen when the engine status is changed from the engine
        /// so these are generic flags only, no mapping can be created
        /// </summary>
        internal void SetPassingFlagsForEngineStatus(MMFEngineStatus engineStatus)
        {
            // Clearing first means a status with no case ends with every audit flag false.
            InitializeAuditFlags(); // Reset all flags to false first

            // Then interate the flags based on the new engine status breaking at the current status 
            // This ensures flags are set in the correct order and that all prior steps and passed
            switch (engineStatus)
            {
                // Each status marks itself and all earlier steps passed and later steps not
                // passed, so the flags always form an unbroken prefix of the step order.
                case MMFEngineStatus.EngineInitializingProject:
                    {
                        SetAuditFlag(AuditFlags.AuditInitializePassed, true);
                        break;
                    }

                case MMFEngineStatus.EngineUpdatingMaterials:
                    {
                        SetAuditFlag(AuditFlags.AuditInitializePassed, true);
                        SetAuditFlag(AuditFlags.AuditMaterialsPassed, true);
                        break;
                    }

                case MMFEngineStatus.EnginePreprocessing:
                    {
                        // The local spatial-data flag is set true from preprocessing onward but
                        // never cleared here for earlier statuses.
                        SetModelStateFlag(LocalModelStateFlags.ModelSpatialDataProcessed, true);
                        SetAuditFlag(AuditFlags.AuditInitializePassed, true);
                        SetAuditFlag(AuditFlags.AuditMaterialsPassed, true);
                        SetAuditFlag(AuditFlags.AuditPreprocessPassed, true);
                        SetAuditFlag(AuditFlags.AuditCalculatePassed, false);
                        SetAuditFlag(AuditFlags.AuditRenderPassed, false);
                        break;
                    }

                case MMFEngineStatus.EngineCalculating:
                    {
                        SetModelStateFlag(LocalModelStateFlags.ModelSpatialDataProcessed, true);
                        SetAuditFlag(AuditFlags.AuditInitializePassed, true);
                        SetAuditFlag(AuditFlags.AuditMaterialsPassed, true);
                        SetAuditFlag(AuditFlags.AuditPreprocessPassed, true);
                        SetAuditFlag(AuditFlags.AuditCalculatePassed, true);
                        SetAuditFlag(AuditFlags.AuditRenderPassed, false);
                        break;
                    }

                case MMFEngineStatus.EngineRendering:
                    {
                        SetModelStateFlag(LocalModelStateFlags.ModelSpatialDataProcessed, true);
                        SetAuditFlag(AuditFlags.AuditInitializePassed, true);
                        SetAuditFlag(AuditFlags.AuditMaterialsPassed, true);
                        SetAuditFlag(AuditFlags.AuditPreprocessPassed, true);
                        SetAuditFlag(AuditFlags.AuditCalculatePassed, true);
                        SetAuditFlag(AuditFlags.AuditRenderPassed, true);
                        break;
                    }

                default:
                    Log.Warning($"[{Environment.CurrentManagedThreadId}] EngineState: Unknown EngineStatus {engineStatus}, no flags set");
                    break;
            }
        }

        #endregion
    }
}
