using DomainData.Entity.Audit;
using Prism.Events;

namespace UICore.Events
{
    public class AuditChangedEvent : PubSubEvent<AuditChangedData> { }

    /// <summary>New audit results from one source (and sub-source), replacing its earlier ones.</summary>
    public class AuditChangedData
    {
        public string SourceName { get; set; }
        public string SubSource { get; set; }
        public IAuditResult[] AuditResult { get; set; }
    }
}
