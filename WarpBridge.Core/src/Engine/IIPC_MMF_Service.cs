using System.IO.MemoryMappedFiles;
using WarpBridge.Infrastructure;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Инкапсулирует реализацию одной IPC-сессии 
    /// </summary>
    internal interface IIPC_MMF_Service : IDisposable
    {
        /// <summary>
        /// Name of the memory-mapped region that carries this session's traffic.
        /// </summary>
        public string MMFName { get; }

        /// <summary>
        /// Идентификатор клиента, с которым произведен Handshake
        /// Может быть null, если Handshake ещё не был произведен
        /// </summary>
        public int? ClientId { get; set; }

        /// <summary>
        /// Stays false while ClientId is still null.
        /// </summary>
        public bool HandshakeComplete { get; }

        /// <summary>
        /// The bool result tells the caller whether the send succeeded.
        /// </summary>
        public bool SendResult(string value);
        public bool SendResult(long value);
        /// <summary>
        /// Pass an MMFBridgeCommand constant, since command codes are plain ints, not an enum.
        /// </summary>
        public bool SendCommand(int CommandCode, string CommandData);
        public bool SendCommand(int CommandCode);

        public MMFModelState ReadModelState();

        public MMFEngineStatus ReadEngineStatus();

        /// <summary>
        /// Raised for commands read from the shared region.
        /// </summary>
        public event EventHandler<MMFCommandEventArgs> ReceivedCommand;

        public event EventHandler<MMFStatusEventArgs> StatusUpdated;
    }
}
