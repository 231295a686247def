namespace WarpBridge.Engine;

/// <summary>
/// Each member is a distinct index from 0 to 16, not a bit value, so members cannot be combined
/// with bitwise OR. Error is 0, so a default value reads as Error, and new flags should take the
/// next unused index.
/// </summary>
internal enum EngineStateFlag
{
    /// <summary>
    /// an error is set whenever the engine is in an unexpected state
    /// </summary>
    Error = 0,

    /// <summary>
    /// set when the program is unable to start successfully
    /// </summary>
    StartupError = 1,

    /// <summary>
    /// set when the program is unable to successfully update the project materials
    /// </summary>
    MaterialUpdateError = 2,

    /// <summary>
    /// set when the program is unable to process the project materials and geometry
    /// </summary>
    ProcessingError = 3,

    /// <summary>
    /// set when the program encounters an error while performing calculations
    /// </summary>
    CalculationError = 4,

    /// <summary>
    /// set when the license manager and engine have successfully handshaken
    /// </summary>
    HandshakeComplete = 5,

    /// <summary>
    /// set when the engine is authenticated and ready to load a project
    /// </summary>
    Authenticated = 6,

    /// <summary>
    /// set when the project is loaded and ready for processing
    /// </summary>
    ProjectInitialized = 7,

    /// <summary>
    /// set when the project material database has been successfully processed
    /// </summary>
    MaterialsProcessed = 8,

    /// <summary>
    /// set when the project spatial geometry has been successfully processed and meshed
    /// </summary>
    SpatialGeometryProcessed = 9,

    /// <summary>
    /// set when the project point-of-interest geometry has been successfully processed and meshed
    /// </summary>
    GeometryProcessed = 10,

    /// <summary>
    /// set when the project calculations are complete
    /// </summary>
    Calculated = 11,

    /// <summary>
    /// set when the audit of initialize constants passes
    /// </summary>
    AuditInitializePassed = 12,

    /// <summary>
    /// set when the audit of preprocess constants passes
    /// </summary>
    AuditPreprocessPassed = 13,

    /// <summary>
    /// set when the audit of calculate constants passes
    /// </summary>
    AuditCalculatePassed = 14,

    /// <summary>
    /// set when the audit of render constants passes
    /// </summary>
    AuditRenderPassed = 15,

    /// <summary>
    /// set when the audit of materials constants passes
    /// </summary>
    AuditMaterialsPassed = 16,
}
