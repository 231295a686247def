using System.IO.MemoryMappedFiles;
using static WarpBridge.Engine.MMFCoordinator;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Возможные состояния модели, описанные одним или двумя битами в зоне ModelState
    /// Нельзя изменять числовые значения перечисления, используемые для записи флагов
    /// </summary>
    internal enum ModelStateFlags
    {
        /// <summary>
        /// These values are written as flag positions in the shared ModelState zone. Renumbering
        /// them would change how existing states are read.
        /// </summary>
        ModelInitialized_IPC = 0,
        ModelSpatialDataProcessed_Local = 1,
        ModelPreprocessed_IPC = 2,
    }

    /// <summary>
    /// Полный перечень возможных состояний, включая «старшие» состояния, не объявленные в модели напрямую.
    /// Не рекомендуется использовать числовые значения этого перечисления для записи или чтения флагов.
    /// </summary>
    internal enum MMFModelStateFlags
    {
        /// <summary>
        /// These numbers differ from ModelStateFlags, so they must not be cast between the two
        /// enums.
        /// </summary>
        EngineModelStateInitialized = 1,
        EngineModelStatePreprocessed = 2,
    }

    /// <summary>
    /// Сопоставление кодов состояний движка и текстовых сообщений строки состояния в Rhinoceros
    /// </summary>
    internal enum MMFEngineStatus
    {
        /// <summary>
        /// Sentinel well outside the real status range, used when no known status applies.
        /// </summary>
        EngineStatusUndefined = -3333,
        EngineStatusError = -1,
        EngineNotStarted = 0,
        EngineStarting = 1,
        EngineClosing = 2,
        EngineIdle = 10,
        EngineOperationTerminating = 11,
        EngineInitializingProject = 50,
        EnginePreprocessing = 100,
        EngineUpdatingMaterials = 180,
        EngineCalculating = 400,
        EngineRendering = 450
    }

    /// <summary>
    /// Several codes reuse the matching MMFEngineStatus numbers, for example 100 for Preprocess and
    /// EnginePreprocessing. Renumber both sides together.
    /// </summary>
    internal struct MMFBridgeCommand
    {
        public const int Null = 0;
        public const int Close = 2;
        public const int Cancel = 11;
        public const int InitializeProject = 50;
        public const int Preprocess = 100;
        public const int CalculateReflectances = 120;
        public const int UpdateMaterials = 180;
        public const int CombinedCalc = 400;
    }

    internal enum LocalModelStateFlags
    {
        ModelSpatialDataProcessed = 1
    }

    /// <summary>
    /// Codes coming from the engine share one int space with MMFBridgeCommand. 0 means no command
    /// in both.
    /// </summary>
    internal struct MMFEngineCommand
    {
        public const int EngineNull = 0;
        public const int EngineHandshake = 1;
        public const int EngineCreateMMF = 10;
        public const int EngineAuditResult = 20;
        public const int EngineReflectancesResult = 120;
        public const int EngineSpatialDataResult = 140;
        public const int EngineCalcResult = 400;
        public const int EngineRenderResult = 450;
        public const int EngineIdle = 900;
    }
}
