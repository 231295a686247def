/*
 * Declares the integer status codes and model-state values the engine works with, where statuses
 * are single values and the MMF model state is a set of bits.
 */
namespace WarpBridge.Engine
{
	internal enum MMFEngineStatus
	{
		/// <summary>
		/// Sentinel that sits far from every real status code.
		/// </summary>
		EngineStatusUndefined = -3333,

		//
		// Error codes
		//
		EngineStatusError = -1,

		//
		// Engine status codes
		//
		EngineNotStarted = 0,
		EngineStarting = 1,
		EngineClosing = 2,
		// Bridge-side statuses the engine does not write (EngineStateMachine reads them)
		EngineStopping = 3,
		EngineSaving = 60,
		EngineIdle = 10,
		EngineOperationTerminating = 11,
		EngineInitializingProject = 50,
		EnginePreprocessing = 100,
		EngineUpdatingMaterials = 180,
		EngineCalculating = 400,
		EngineRendering = 450,
	}

	internal enum MMFModelStateFlags
	{
		/// <summary>
		/// Distinct bits combine by OR, so initialized and preprocessed together read as 3.
		/// </summary>
		EngineModelStateInitialized = 1 << 0,
		EngineModelStatePreprocessed = 1 << 1,
	}

	internal enum ModelStateFlags
	{
		/// <summary>
		/// Sequential values 0, 1 and 2, unlike the bits above, so they cannot be combined.
		/// </summary>
		ModelInitialized_IPC = 0,
		ModelSpatialDataProcessed_Local = 1,
		ModelPreprocessed_IPC = 2
	}
}
