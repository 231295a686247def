/*
 * Prism pub/sub event carrying a material audit's warning count.
 */
using Prism.Events;

namespace UICore.Events
{
    public class MaterialAuditEvent : PubSubEvent<MaterialAuditData>
    {
    }

    public class MaterialAuditData
    {
        public int Warnings { get; set; }
    }
}
