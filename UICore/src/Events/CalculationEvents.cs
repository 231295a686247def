using Prism.Events;

namespace UICore.Events
{
    public class CalculationCompleteEvent : PubSubEvent<CalculationData> { }

    /// <summary>Sent when a calculation has finished.</summary>
    public class CalculationData
    {
    }

    public class CalculationProgressEvent : PubSubEvent<CalculationProgressData> { }

    /// <summary>A progress line from the engine, read with EngineStatusParse.</summary>
    public class CalculationProgressData
    {
        public string Message { get; set; }
    }

    public class ActiveSceneEvent : PubSubEvent<ActiveSceneStatus> { }

    public class ActiveSceneStatus
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }

    public class AuditVisibileEvent : PubSubEvent<bool> { }

    public class AuditTotalCountEvent : PubSubEvent<AuditTotalCountData> { }

    /// <summary>Counts of the audit panel: all items (shown and hidden), hidden, warnings and errors.</summary>
    public class AuditTotalCountData
    {
        public int TotalCount { get; set; }
        public int HiddenCount { get; set; }
        public int WarningsCount { get; set; }
        public int ErrorsCount { get; set; }
    }

    public class ScheduleViewModelReadyEvent : PubSubEvent<ScheduleViewModelReadyData> { }

    /// <summary>Names the schedule whose view model has loaded, e.g. "Materials".</summary>
    public class ScheduleViewModelReadyData
    {
        public string SourceName { get; set; }
    }
}
