/*
 * Runs the bridge's IPC_MMF_Service and an EngineStandIn engine over one shared memory-mapped
 * file, so both directions of the exchange are tested in one process. The constructor lets the
 * service create its map through FileBackedMapFactory, waits for the backing file to reach 4096
 * bytes, then maps the same file again for the engine side. The first test covers the handshake, a
 * bridge command answered by a polling loop, and the close that Dispose sends. The second sends a
 * refused CALCULATE through WarpBridge.DoCommand.
 */
using System.IO.MemoryMappedFiles;
using Turbolift;
using Turbolift.WarpClasses;
using WarpBridge;
using WarpBridge.Engine;
using WarpEngineStandIn;

namespace WarpBridge.Tests
{
    /// <summary>
    /// Named maps are Windows-only, so the bridge side (IPC_MMF_Service) runs here on unnamed,
    /// file-backed maps through its factory; the engine side is the stand-in engine.
    /// </summary>
    public sealed class EngineExchangeTests : IDisposable
    {
        /// <summary>
        /// Both methods ignore the name and open the same temporary file, so the service's map and
        /// the test's second map see the same bytes; FileShare.ReadWrite lets the two streams stay
        /// open together.
        /// </summary>
        private sealed class FileBackedMapFactory : IMemoryMappedFileFactory
        {
            internal readonly string Path = System.IO.Path.GetTempFileName();

            public MemoryMappedFile CreateNew(string name, long size, MemoryMappedFileAccess access)
            {
                var stream = new FileStream(Path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                stream.SetLength(size);
                // leaveOpen is false, so disposing the map also closes its stream.
                return MemoryMappedFile.CreateFromFile(stream, null, size, access, HandleInheritability.None, false);
            }

            public MemoryMappedFile OpenExisting(string name, MemoryMappedFileRights rights)
            {
                var stream = new FileStream(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // A capacity of 0 maps the whole file at its current length, so this only works
                // after CreateNew has sized it.
                return MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            }
        }

        /// <summary>
        /// Reports a running engine and accepts any start without touching the map; its exit event
        /// never fires.
        /// </summary>
        private sealed class RunningEngineProcess : IEngineProcess
        {
            public bool EngineIsRunning => true;
            public bool StartEngine(IIPC_MMF_Service mmfService, bool connectToExistingProcess, bool debug) => true;
            public event EventHandler EngineProcessExited { add { } remove { } }
            public void Dispose() { }
        }

        // The engine reports Idle once it is started.
        private sealed class StartingEngineProcess(EngineStandIn engine) : IEngineProcess
        {
            public bool EngineIsRunning => true;
            public bool StartEngine(IIPC_MMF_Service mmfService, bool connectToExistingProcess, bool debug)
            {
                engine.SetStatus(EngineStandIn.StatusIdle, "Idle");
                return true;
            }
            public event EventHandler EngineProcessExited { add { } remove { } }
            public void Dispose() { }
        }

        private readonly FileBackedMapFactory _factory = new();
        private readonly IPC_MMF_Service _service;
        private MemoryMappedFile _engineMap;
        private MemoryMappedViewAccessor _engineView;

        public EngineExchangeTests()
        {
            _service = new IPC_MMF_Service("WARP-TEST", false, 10_000, _factory);
            // The server thread creates the map shortly after construction.
            Assert.True(SpinWait.SpinUntil(() => new FileInfo(_factory.Path).Length == 4096, 5000));
            _engineMap = _factory.OpenExisting("WARP-TEST", MemoryMappedFileRights.ReadWrite);
            _engineView = _engineMap.CreateViewAccessor(0, 4096);
        }

        [Fact]
        public void Engine_handshake_and_bridge_command_go_through_the_map()
        {
            var manager = new EngineManager(new RunningEngineProcess(), _service, new RealFileSystem(), Path.GetTempPath(), false);
            var engine = new EngineStandIn(_engineView);
            // The bridge's StartEngineComms starts the engine only where its state table allows Start.
            Assert.True(manager.IsActionAllowed(EngineAction.Start));

            // Engine -> bridge: the EngineManager answers the handshake with the engine's value.
            string reply = engine.SendEngineCommand(EngineStandIn.EngineHandshake, 4242, TimeSpan.FromSeconds(5));
            Assert.Equal("4242", reply);
            Assert.True(_service.HandshakeComplete);

            // Bridge -> engine: SendCommand blocks until the engine writes Done.
            engine.SetStatus(EngineStandIn.StatusIdle, "Idle");
            Assert.True(SpinWait.SpinUntil(() => _service.ReadEngineStatus() == MMFEngineStatus.EngineIdle, 2000));
            Assert.True(manager.IsActionAllowed(EngineAction.InitalizeProject));
            using var cts = new CancellationTokenSource();
            // Nothing else answers bridge commands in this test, so this loop must be running
            // before SendCommand is called; it polls every 10 ms until cancelled.
            var engineLoop = Task.Run(() => { while (!cts.IsCancellationRequested) { engine.AnswerBridgeCommand(); Thread.Sleep(10); } });
            Assert.True(_service.SendCommand((int)EngineCommandCodes.CommandCodeInitializeProject, "PROJECT-MAP"));
            Assert.True(_service.ReadModelState().ModelInitialized);
            // Exactly one command reached the engine, carrying the code and text the bridge sent.
            Assert.Equal((MMFBridgeCommand.InitializeProject, "PROJECT-MAP"), engine.AnsweredCommands.Single());

            // Disposing the manager closes the engine through the same exchange.
            Assert.True(SpinWait.SpinUntil(() => _engineView.ReadInt32(396) == 0, 2000));
            manager.Dispose();
            Assert.Equal(MMFBridgeCommand.Close, engine.AnsweredCommands.Last().Code);
            // The loop is stopped and awaited after the manager's Dispose, and before the class's
            // Dispose releases the view it reads.
            cts.Cancel();
            engineLoop.Wait();
        }

        [Fact]
        public async Task A_calculate_the_engine_refuses_leaves_the_bridge_ready_for_the_next_one()
        {
            string workDir = Directory.CreateTempSubdirectory("bridge-calc-").FullName;
            var bridge = new WarpBridge(Guid.NewGuid(), _service, null, new RealFileSystem(), workDir);
            // The EngineStandIn over the same view is written to only when StartEngineComms starts
            // the engine, which sets its status to Idle.
            var manager = new EngineManager(new StartingEngineProcess(new EngineStandIn(_engineView)), _service, new RealFileSystem(), workDir, false);
            Assert.True(bridge.StartEngineComms(manager));
            bridge.RevitDocument = new WarpRevitDocument();
            // Preprocessing passed, but the engine holds no initialized model, so it refuses Calculate.
            manager.ForcePassingFlagsForEngineStatus(MMFEngineStatus.EnginePreprocessing);
            // Each call wraps a document's bytes as a CALCULATE from the Designer to the Bridge.
            PipeCommand Calculate(WarpDesignerDocument document) =>
                new PipeCommand(WarpCommand.CALCULATE, WarpComponent.Designer, WarpComponent.Bridge, WarpPayloadType.DesignerDocument, document.ToBytes());

            await bridge.DoCommand(Calculate(new WarpDesignerDocument()));
            // After the refusal the bridge reports Idle.
            Assert.Equal(BridgeState.Idle, bridge.CurrentState);

            // The next CALCULATE is a new calculation of its own document, not a retry of the refused one.
            var next = new WarpDesignerDocument();
            await bridge.DoCommand(Calculate(next));
            // The bridge now holds the second document, checked by its ID.
            Assert.Equal(next.ID, bridge.DesignerDocument.ID);
            try { Directory.Delete(workDir, true); } catch (IOException) { }
        }

        public void Dispose()
        {
            _engineView.Dispose();
            _engineMap.Dispose();
            _service.Dispose();
            File.Delete(_factory.Path);
        }
    }
}
