namespace WarpBridge.Engine;

/// <summary>
/// Status codes are spaced out and not ordered by workflow: Preprocessing is 100 but
/// CalculatingReflectances is 120, and UpdatingMaterials is 180. Compare codes for equality, never
/// by range. A default value is NotStarted, while a failed status query is the distinct value -1.
/// </summary>
internal enum EngineStatus : int
{
    /// <summary>
    /// Engine status could not be retrieved.
    /// </summary>
    Error             =   -1,
    /// <summary>
    /// No log messages have been received from the engine.
    /// </summary>
    NotStarted        =    0,
    /// <summary>
    /// Engine is initializing or waiting for a project to be selected.
    /// </summary>
    StartingEngine    =    1,
    /// <summary>
    /// The engine is closing.
    /// </summary>
    Closing           =    2,
    /// <summary>
    /// Engine is ready to execute a command.
    /// </summary>
    Idle              =   10,
    /// <summary>
    /// The engine is canceling a command, and may be waiting for threads to clean up.
    /// </summary>
    Canceling         =   11,
    /// <summary>
    /// The project is being initialized. This may entail connecting to reference simulations, loading materials, etc.
    /// </summary>
    InitializingProject = 50,
    /// <summary>
    /// The engine is computing surface reflectances.
    /// </summary>
    CalculatingReflectances = 120,
    /// <summary>
    /// The project is being preprocessed for direct plot calculation. This may entail parsing the scene geometry, disseminating points of interest or cross-sections, etc.
    /// </summary>
    Preprocessing     =  100,
    /// <summary>
    /// The project is being run. Must already be initialized.
    /// </summary>
    Calculating       =  200,
    /// <summary>
    /// The project materials are being updated.
    /// </summary>
    UpdatingMaterials =  180,
}
