using System.IO.Pipes;

namespace Turbolift
{
    internal static class PipeStreamExtensions
    {
        /// <summary>
        /// True once the client at the other end is gone (the server stream no longer reports a
        /// connection).
        /// </summary>
        internal static bool HasDisconnected(this NamedPipeServerStream pipe) => !pipe.IsConnected;
    }
}
