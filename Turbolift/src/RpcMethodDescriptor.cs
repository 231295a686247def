namespace Turbolift
{
    /// <summary>
    /// Describes a named RPC method between two pipe endpoints.
    /// </summary>
    public sealed class RpcMethodDescriptor<TRequest, TResponse>
    {
        public string Name { get; }

        /// <summary>
        /// Only the name is used on the wire; the type parameters just tie request and response
        /// types to it at compile time.
        /// </summary>
        public RpcMethodDescriptor(string name) => Name = name;
    }
}
