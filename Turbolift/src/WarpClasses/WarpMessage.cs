using ProtoBuf;


namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Helper class to communicate with Turbolift engine at start via pipe.
    /// </summary>
    /// <remarks>This class is used by Turbolift, no need to use it in the client application.</remarks>
    [ProtoContract]
    public class WarpMessage
    {
        /// <summary>
        /// Defaults to empty so an unset message never deserializes as null.
        /// </summary>
        [ProtoMember(1)]
        public string Message { get; set; } = String.Empty;
    }
}
