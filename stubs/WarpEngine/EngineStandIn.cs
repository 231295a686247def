// Stand-in for the native calculation engine (WarpEngine), which is not rebuilt here.
// It speaks only the engine's side of the shared-memory protocol that the bridge's
// IPC_MMF_Service (WarpBridgeEngine) reads and writes: the 4096-byte map with the engine
// command region (0), the bridge command region (264), the status region (528) and the model
// state (664). It hands its process id over in a handshake, reports Idle, and answers every
// bridge command with Done, marking the model initialized / preprocessed on those commands.
// It calculates nothing: a plain stand-in that lets the bridge's code run.
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;

namespace WarpEngineStandIn
{
    public sealed class EngineStandIn
    {
        // Layout (must match IPC_MMF_Service.MMFLayout)
        private const int EngineCommandOffset = 0;
        private const int EngineCommandResultOffset = 132;
        private const int BridgeCommandOffset = 264;
        private const int BridgeCommandResultOffset = 396;
        private const int StatusOffset = 528;
        private const int ProgressOffset = 532;
        private const int MessageOffset = 536;
        private const int ModelInitializedOffset = 664;
        private const int ModelPreprocessedOffset = 668;
        private const int DataSize = 128;

        // Codes (must match MMFEngineCommand / MMFBridgeCommand / MMFEngineStatus / ResultCode)
        public const int EngineHandshake = 1;
        public const int EngineIdle = 900;
        public const int BridgeClose = 2;
        public const int BridgeCancel = 11;
        public const int BridgeInitializeProject = 50;
        public const int BridgePreprocess = 100;
        public const int StatusStarting = 1;
        public const int StatusClosing = 2;
        public const int StatusIdle = 10;
        public const int ResultReceived = 10;
        public const int ResultDone = 20;

        private readonly MemoryMappedViewAccessor _view;

        public EngineStandIn(MemoryMappedViewAccessor view) => _view = view;

        /// <summary>Bridge commands answered so far, in order.</summary>
        public List<(int Code, string Data)> AnsweredCommands { get; } = new();

        public void SetStatus(int status, string message)
        {
            _view.Write(ProgressOffset, 0);
            var buffer = new byte[DataSize];
            Encoding.UTF8.GetBytes(message, 0, Math.Min(message.Length, DataSize - 1), buffer, 0);
            _view.WriteArray(MessageOffset, buffer, 0, DataSize);
            _view.Write(StatusOffset, status);
        }

        /// <summary>
        /// Sends an engine command carrying an 8-byte value (as the handshake does) and waits for
        /// the bridge's Done; then clears the command so the bridge frees its result region.
        /// Returns the bridge's reply text, or null on timeout.
        /// </summary>
        public string SendEngineCommand(int code, long value, TimeSpan timeout)
        {
            _view.Write(EngineCommandOffset + 4, value);
            _view.Write(EngineCommandOffset, code);
            var sw = Stopwatch.StartNew();
            while (_view.ReadInt32(EngineCommandResultOffset) != ResultDone)
            {
                if (sw.Elapsed > timeout)
                {
                    _view.Write(EngineCommandOffset, 0);
                    return null;
                }
                Thread.Sleep(10);
            }
            string reply = ReadString(EngineCommandResultOffset + 4);
            _view.Write(EngineCommandOffset, 0);
            return reply;
        }

        /// <summary>
        /// Answers one pending bridge command, if any. Returns the command code (0 when none).
        /// </summary>
        public int AnswerBridgeCommand()
        {
            int code = _view.ReadInt32(BridgeCommandOffset);
            if (code == 0)
            {
                // The bridge has taken the last result: free the result region for the next command.
                if (_view.ReadInt32(BridgeCommandResultOffset) != 0)
                    _view.Write(BridgeCommandResultOffset, 0);
                return 0;
            }
            if (_view.ReadInt32(BridgeCommandResultOffset) == ResultDone)
                return 0; // already answered, waiting for the bridge to clear its command

            string data = ReadString(BridgeCommandOffset + 4);
            AnsweredCommands.Add((code, data));
            switch (code)
            {
                case BridgeInitializeProject:
                    _view.Write(ModelInitializedOffset, 1);
                    _view.Write(ModelPreprocessedOffset, 0);
                    break;
                case BridgePreprocess:
                    _view.Write(ModelPreprocessedOffset, 1);
                    break;
            }
            var reply = new byte[DataSize];
            Encoding.UTF8.GetBytes(data, 0, Math.Min(data.Length, DataSize - 1), reply, 0);
            _view.WriteArray(BridgeCommandResultOffset + 4, reply, 0, DataSize);
            _view.Write(BridgeCommandResultOffset, ResultDone);
            SetStatus(code == BridgeClose ? StatusClosing : StatusIdle, code == BridgeClose ? "Closing" : "Idle");
            return code;
        }

        /// <summary>Handshake, Idle, then answer bridge commands until Close or cancellation.</summary>
        public void Run(long clientId, CancellationToken token)
        {
            SetStatus(StatusStarting, "Starting");
            SendEngineCommand(EngineHandshake, clientId, TimeSpan.FromSeconds(30));
            SetStatus(StatusIdle, "Idle");
            while (!token.IsCancellationRequested)
            {
                if (AnswerBridgeCommand() == BridgeClose)
                {
                    // Leave the Done in place until the bridge has cleared its command.
                    var sw = Stopwatch.StartNew();
                    while (_view.ReadInt32(BridgeCommandOffset) != 0 && sw.Elapsed < TimeSpan.FromSeconds(5))
                        Thread.Sleep(10);
                    return;
                }
                token.WaitHandle.WaitOne(10);
            }
        }

        private string ReadString(long offset)
        {
            var buffer = new byte[DataSize];
            _view.ReadArray(offset, buffer, 0, DataSize);
            return Encoding.UTF8.GetString(buffer).TrimEnd('\0');
        }

        // WarpEngine "<workingDirectory>" <port> <mmfName>   (as EngineProcess.RunEngine starts it)
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: WarpEngine \"<workingDirectory>\" <port> <mmfName>");
                return 1;
            }
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Console.Error.WriteLine("WarpEngine stand-in: named memory-mapped files are Windows-only");
                return 2;
            }
            using var mmf = MemoryMappedFile.OpenExisting(args[2], MemoryMappedFileRights.ReadWrite);
            using var view = mmf.CreateViewAccessor(0, 4096, MemoryMappedFileAccess.ReadWrite);
            new EngineStandIn(view).Run(Environment.ProcessId, CancellationToken.None);
            return 0;
        }
    }
}
