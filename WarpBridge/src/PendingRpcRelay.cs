using System;
using Turbolift;

namespace WarpBridge
{
    /// <summary>
    /// An RPC request the bridge forwarded to another component, kept until its response comes back
    /// (or the relay times out / the bridge shuts down), so the response can be routed to the
    /// original caller under the caller's own correlation id.
    /// </summary>
    internal sealed class PendingRpcRelay
    {
        internal PendingRpcRelay(string originalCorrelationId, WarpComponent originalCaller, string forwardedCorrelationId, string methodName)
        {
            OriginalCorrelationId = originalCorrelationId;
            OriginalCaller = originalCaller;
            ForwardedCorrelationId = forwardedCorrelationId;
            MethodName = methodName;
            CreatedAt = DateTime.UtcNow;
        }

        internal string OriginalCorrelationId { get; }
        internal WarpComponent OriginalCaller { get; }
        internal string ForwardedCorrelationId { get; }
        internal string MethodName { get; }
        internal DateTime CreatedAt { get; }
    }
}
