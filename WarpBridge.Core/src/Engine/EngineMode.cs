namespace WarpBridge.Engine;

/// <summary>
/// Sequential internal modes from 0 to 10, separate from the numeric codes in EngineStatus. Error
/// is 0, so a default or unassigned EngineMode reads as Error rather than NotStarted; keep that in
/// mind before renumbering.
/// </summary>
internal enum EngineMode
{
    /// <summary>
    /// An error has occurred.
    /// </summary>
    Error               =  0,
    /// <summary>
    /// The engine is not started.
    /// </summary>
    NotStarted          =  1,
    /// <summary>
    /// Waiting for the engine to finish initialization.
    /// </summary>
    Starting            =  2,
    /// <summary>
    /// The engine is ready to receive commands.
    /// </summary>
    Idle                =  3,
    /// <summary>
    /// Initializing the current project.
    /// </summary>
    InitializingProject =  4,
    /// <summary>
    /// Calculating reflectances.
    /// </summary>
    CalculatingReflectances = 5,
    /// <summary>
    /// Processing materials and geometry.
    /// </summary>
    Preprocessing       =  6,
    /// <summary>
    /// Calculating radio wave propagation.
    /// </summary>
    Calculating         =  7,
    /// <summary>
    /// Updating materials in a project.
    /// </summary>
    UpdatingMaterials   =  8,
    /// <summary>
    /// The engine is in the process of cancelling an operation.
    /// </summary>
    Canceling           =  9,
    /// <summary>
    /// Closing the engine.
    /// </summary>
    Closing             = 10,
}
