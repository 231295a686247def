using ProtoBuf;
using System.IO;

namespace Turbolift
{
    /// <summary>
    /// Wire envelope for an RPC method call. Only the method name and argument bytes are carried.
    /// </summary>
    [ProtoContract]
    internal class RpcEnvelope
    {
        [ProtoMember(1)]
        public string Method { get; set; } = "";

        /// <summary>
        /// When ArgumentPayload is null it is left off the wire, so it comes back as null after
        /// deserializing.
        /// </summary>
        [ProtoMember(2, IsRequired = false)]
        public byte[] ArgumentPayload { get; set; }

        public RpcEnvelope() { }

        public RpcEnvelope(string method, byte[] argumentPayload = null)
        {
            Method = method;
            ArgumentPayload = argumentPayload;
        }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public static RpcEnvelope Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                return Serializer.Deserialize<RpcEnvelope>(ms);
            }
        }
    }

    /// <summary>
    /// Wire envelope for an RPC method response.
    /// Exactly one of <see cref="ResponsePayload"/> / <see cref="ErrorMessage"/> is set.
    /// </summary>
    [ProtoContract]
    internal class RpcResponseEnvelope
    {
        /// <summary>
        /// True if the method completed without exception.
        /// </summary>
        [ProtoMember(1)]
        public bool Success { get; set; }

        /// <summary>
        /// Proto-serialized response object. Null when void or when Success is false.
        /// </summary>
        [ProtoMember(2, IsRequired = false)]
        public byte[] ResponsePayload { get; set; }

        /// <summary>
        /// Human-readable error description. Null when Success is true.
        /// </summary>
        [ProtoMember(3, IsRequired = false)]
        public string ErrorMessage { get; set; }

        public RpcResponseEnvelope() { }

        public RpcResponseEnvelope(byte[] responsePayload)
        {
            Success = true;
            ResponsePayload = responsePayload;
        }

        /// <summary>
        /// Success is false, so ResponsePayload stays null on this path.
        /// </summary>
        public RpcResponseEnvelope(string errorMessage)
        {
            Success = false;
            ErrorMessage = errorMessage;
        }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public static RpcResponseEnvelope Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                return Serializer.Deserialize<RpcResponseEnvelope>(ms);
            }
        }
    }
}
