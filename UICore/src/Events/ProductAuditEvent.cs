/*
 * Prism pub/sub event carrying a product audit's warning and error counts.
 */
using Prism.Events;

namespace UICore.Events
{
    public class ProductAuditEvent : PubSubEvent<ProductAuditData>
    {
    }

    public class ProductAuditData
    {
        public int Warnings { get; set; }
        public int Errors { get; set; }
        public int Total { get { return Warnings + Errors; } }
        /// <summary>
        /// True once any error is counted; warnings alone leave it false.
        /// </summary>
        public bool HasErrors { get { return Errors > 0; } }
    }
}
