/*
 * Numeric codes shared with the engine through the mapped file, plus enums for audit stages, local
 * model flags and engine actions.
 */
namespace WarpBridge.Engine
{
    /// <summary>
    /// Codes the engine writes to the engine command region, where 0 means no command; the server
    /// loop still dispatches an unknown code, reading its data as a string.
    /// </summary>
    internal struct MMFEngineCommand // FROM Engine => TO Dashboard
    {
        internal const int EngineNull = 0;
        internal const int EngineHandshake = 1;
        internal const int EngineCreateMMF = 10;
        internal const int EngineAuditResult = 20;
        internal const int EngineReflectancesResult = 120;
        internal const int EngineSpatialDataResult = 140;
        internal const int EngineCalcResult = 400;
        internal const int EngineRenderResult = 450;
        internal const int EngineIdle = 900;

    }
    /// <summary>
    /// Codes that SendCommand writes to the bridge command region; a send is refused while that
    /// region's code is not Null, and the region is reset to Null after a result or on timeout.
    /// </summary>
    internal struct MMFBridgeCommand // FROM Dashboard => TO Engine
    {
        internal const int Null = 0;
        internal const int Close = 2;
        internal const int Cancel = 11;
        internal const int InitializeProject = 50;
        internal const int Preprocess = 100;
        /// <summary>
        /// Same number as EngineReflectancesResult, but the two are written to separate regions.
        /// </summary>
        internal const int CalculateReflectances = 120;
        internal const int UpdateMaterials = 180;
        internal const int CombinedCalc = 400;
    }

    /// <summary>
    /// Mixes payload type codes 0 to 8 with the command codes, whose values are taken from the
    /// constants above, so changing a constant there changes the member here.
    /// </summary>
    internal enum EngineCommandCodes
    {
        CommandCodeUnspecified = 0,
        CommandCodeProject = 1,
        CommandCodeCalcscenario = 2,
        CommandCodeCalcresult = 3,
        CommandCodeRenderoutput = 4,
        CommandCodeMateriallist = 5,
        CommandCodeEnginespatialelementlist = 6,
        CommandCodeSurfacemateriallist = 7,
        CommandCodeAuditresult = 8,

        // Codes exchanged in the MMF command regions: the same numbers as MMFBridgeCommand
        // (bridge => engine) and MMFEngineCommand (engine => bridge).
        CommandCodeEngineClose = MMFBridgeCommand.Close,
        CommandCodeCancelOperation = MMFBridgeCommand.Cancel,
        CommandCodeInitializeProject = MMFBridgeCommand.InitializeProject,
        CommandCodePreprocess = MMFBridgeCommand.Preprocess,
        CommandCodeUpdateMaterials = MMFBridgeCommand.UpdateMaterials,
        CommandCodeExecuteCalc = MMFBridgeCommand.CombinedCalc,
        /// <summary>
        /// Value 1 is also CommandCodeProject, and 2 is both CommandCodeCalcscenario and
        /// CommandCodeEngineClose; a cast number cannot tell these apart, and ToString may return
        /// either name.
        /// </summary>
        CommandCodeEngineHandshake = MMFEngineCommand.EngineHandshake,
        CommandCodeEngineCreateMMF = MMFEngineCommand.EngineCreateMMF,
        CommandCodeReflectanceResult = MMFEngineCommand.EngineReflectancesResult,
        CommandCodeEngineIdle = MMFEngineCommand.EngineIdle
    }
    internal enum AuditModes
    {
        AuditInitializingProject = 0,
        AuditUpdatingMaterials = 1,
        AuditPreprocessing = 2,
        AuditCalculating = 3
    }
    internal enum AuditFlags
    {
        AuditInitializePassed = 0,
        AuditMaterialsPassed = 1,
        AuditPreprocessPassed = 2,
        AuditCalculatePassed = 3,
        AuditRenderPassed = 4,
    }
    internal enum LocalModelStateFlags
    {
        ModelSpatialDataProcessed = 1
    }

    internal enum EngineAction
    {
        Start,
        InitalizeProject, // Update materials and initalize Bridge-side model data
        CalculateReflectances, // Update materials and calculate reflectances
        Preprocess, // Processes Spatialdata for Engine - builds energy model
        Calculate, // Does fresh compute
        UpdateMaterials,
        Cancel, // Terminates current operation without stopping engine
        Close, // Closes engine
        Run,
        IsBusy,
        Ping
    }
}
