/*
 * Runs a WarpBridge inside the test process with its own server pipes for the Revit and Designer
 * components. Turbolift client pipes, or a designer AppState, connect to those pipes. The tests
 * check the authorization gate, relaying from Revit to the designer, the Return to Revit document
 * handoff, and the user id sent to the designer. The constructor starts both server pipes before
 * any test connects, and Connect waits until the bridge sees each client. xUnit builds a new
 * instance for each test, so each test has its own guid, work directory and bridge. Dispose then
 * shuts the bridge, closes each client and deletes the directory.
 */
using System.Collections.Concurrent;
using DomainLogic;
using Infrastructure.Persistance;
using Microsoft.Extensions.Logging.Abstractions;
using Turbolift;
using Turbolift.WarpClasses;

namespace WarpBridge.Tests
{
    /// <summary>
    /// The bridge with its own server pipes and the components' client pipes (Turbolift), in one
    /// process. Nothing here signs in: the bridge stays unauthorized unless a test sets what sign-in sets.
    /// </summary>
    public sealed class BridgePipeTests : IDisposable
    {
        /// <summary>
        /// The work directory is handed to the bridge and deleted in Dispose.
        /// </summary>
        private readonly string _workDir = Directory.CreateTempSubdirectory("bridge-pipes-").FullName;
        /// <summary>
        /// The same guid is given to the bridge and to every client, and it is what pairs client
        /// pipes with this bridge's server pipes.
        /// </summary>
        private readonly Guid _guid = Guid.NewGuid();
        private readonly WarpBridge _bridge;
        private readonly List<ClientPipeConnection> _clients = new();

        public BridgePipeTests()
        {
            // Only the file system and the work directory are supplied; the two null arguments are
            // left unset for these tests.
            _bridge = new WarpBridge(_guid, null, null, new RealFileSystem(), _workDir);
            // Start the pipe workers off the test's synchronization context.
            Task.Run(() =>
            {
                _bridge.StartPipe(WarpComponent.Revit);
                _bridge.StartPipe(WarpComponent.Designer);
            }).Wait();
        }

        private ClientPipeConnection Connect(WarpComponent component)
        {
            // The client is also built off the test's synchronization context; .Result blocks
            // until it exists.
            var client = Task.Run(() => new ClientPipeConnection(_guid, component)).Result;
            _clients.Add(client);
            // Returning only after the bridge reports the connection keeps a test from sending
            // before the server side is ready.
            Assert.True(_bridge.WaitForClientConnection(component));
            return client;
        }

        [Fact]
        public async Task Before_authorization_commands_are_rejected_except_status()
        {
            var revit = Connect(WarpComponent.Revit);

            // Unauthorized, CALCULATE comes back Rejected, while STATUS to the bridge is
            // acknowledged Ok.
            Assert.Equal(AcknowledgmentStatus.Rejected,
                await revit.SendCommandAsync(WarpCommand.CALCULATE, WarpComponent.Bridge, timeout: TimeSpan.FromSeconds(10)));
            Assert.Equal(AcknowledgmentStatus.Ok,
                await revit.SendCommandAsync(WarpCommand.STATUS, WarpComponent.Bridge, WarpPayloadType.String, "here".ToBytes(), TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void Only_status_close_and_the_sign_in_rpcs_pass_before_authorization()
        {
            PipeCommand Rpc(string method, WarpComponent target) =>
                new PipeCommand(WarpCommand.RPC_REQUEST, WarpComponent.Revit, target, WarpPayloadType.RpcEnvelope, new RpcEnvelope(method).Serialize());

            // Every enum value is tried with a plain string payload, and only STATUS and CLOSEAPP
            // may pass.
            foreach (WarpCommand command in Enum.GetValues<WarpCommand>())
            {
                bool allowed = _bridge.IsCommandAllowedBeforeAuthorization(
                    new PipeCommand(command, WarpComponent.Revit, WarpComponent.Bridge, WarpPayloadType.String, "x".ToBytes()));
                Assert.Equal(command == WarpCommand.STATUS || command == WarpCommand.CLOSEAPP, allowed);
            }
            // RPC requests pass only when the method is GetLicense, ChangeUser or SignOut and the
            // target is the bridge.
            Assert.True(_bridge.IsCommandAllowedBeforeAuthorization(Rpc(RpcMethods.GetLicense.Name, WarpComponent.Bridge)));
            Assert.True(_bridge.IsCommandAllowedBeforeAuthorization(Rpc(RpcMethods.ChangeUser.Name, WarpComponent.Bridge)));
            Assert.True(_bridge.IsCommandAllowedBeforeAuthorization(Rpc(RpcMethods.SignOut.Name, WarpComponent.Bridge)));
            Assert.False(_bridge.IsCommandAllowedBeforeAuthorization(Rpc(RpcMethods.GetRevitViewData.Name, WarpComponent.Bridge)));
            // The same GetLicense call aimed at the designer is blocked, so the target counts as
            // well as the method.
            Assert.False(_bridge.IsCommandAllowedBeforeAuthorization(Rpc(RpcMethods.GetLicense.Name, WarpComponent.Designer)));
        }

        [Fact]
        public async Task A_message_from_revit_is_relayed_to_the_designer()
        {
            var revit = Connect(WarpComponent.Revit);
            var designer = Connect(WarpComponent.Designer);
            // RunContinuationsAsynchronously keeps the awaiting test code off the pipe's event
            // thread when the result is set.
            var received = new TaskCompletionSource<PipeCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
            designer.ReceiveCommand += (sender, _) =>
            {
                // Only a string command from Revit completes the wait, so other traffic to the
                // designer is ignored.
                if (sender is PipeCommand c && c.Source == WarpComponent.Revit && c.PayloadType == WarpPayloadType.String)
                    received.TrySetResult(c);
            };

            Assert.Equal(AcknowledgmentStatus.Ok,
                await revit.SendCommandAsync(WarpCommand.STATUS, WarpComponent.Designer, WarpPayloadType.String, "hello designer".ToBytes(), TimeSpan.FromSeconds(10)));

            // WaitAsync limits the wait to ten seconds, so a lost relay fails the test instead of
            // hanging it.
            var relayed = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("hello designer", (string)relayed.GetData());
        }

        [Fact]
        public async Task Return_to_Revit_hands_the_designers_document_to_revit()
        {
            // Behind the gate: what a sign-in with a licence sets.
            _bridge.Authorized = true;
            var revit = Connect(WarpComponent.Revit);
            var returned = new TaskCompletionSource<WarpDesignerDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
            revit.ReceiveData += (data, _) => { if (data is WarpDesignerDocument document) returned.TrySetResult(document); };
            // A designer AppState over an in-memory project stands in for the designer process and
            // connects through its own pipes.
            var designer = new AppState(new InMemory(), NullLogger.Instance, false);
            await Task.Run(() => designer.StartPipes(_guid, wait: true));
            Assert.True(_bridge.WaitForClientConnection(WarpComponent.Designer));
            designer.drawingState.StartCommand("createroomrectangular");
            // The two picked points at (0, 0) and (20, 10) span a 20 by 10 rectangular room, so
            // the sent document has a region.
            foreach (var (x, y) in new[] { (0, 0), (20, 10) })
                designer.drawingState.PointSelected(new(new(x, y, 0), new(x, y, 100), new(0, 0, -1), [], 100));

            // What "Return to Revit" runs before it closes the designer.
            designer.drawingState.StartCommand("sendtobridge");
            // The document Revit receives must carry at least the drawn room in Regions.
            Assert.NotEmpty((await returned.Task.WaitAsync(TimeSpan.FromSeconds(10))).Regions);
        }

        [Fact]
        public void Signed_in_the_bridge_tells_the_designer_who_signed_in()
        {
            // Behind the gate: what a sign-in with a licence sets (Validate_Authenticate_Authorize).
            _bridge.Authorized = true;
            // UserId is a string here, while the designer reports an int; 4711 is expected on both
            // paths.
            _bridge.AuthResult = new WarpAuthResult { Status = AuthStatus.Authorized, UserId = "4711", LoggedIn = true };
            var designer = new AppState(new InMemory(), NullLogger.Instance, false);
            // Ids arrive on pipe threads, and BlockingCollection lets the test wait for each one
            // with a timeout.
            var userIds = new BlockingCollection<int>();
            designer.OnVisualUserIdReceived += (_, id) => userIds.Add(id);
            Task.Run(() => designer.StartPipes(_guid, wait: true)).Wait();
            Assert.True(_bridge.WaitForClientConnection(WarpComponent.Designer));

            // Asked (answered as data), and broadcast as the bridge's status (read as a command).
            designer.RequestAuthorizationInfo();
            // The first id is the answer to the request, sent back as data.
            Assert.True(userIds.TryTake(out var asked, TimeSpan.FromSeconds(10)) && asked == 4711);
            // The second id comes from the status broadcast, which the designer reads as a
            // command.
            _bridge.BroadcastBridgeStatus(_bridge.AuthResult);
            Assert.True(userIds.TryTake(out var broadcast, TimeSpan.FromSeconds(10)) && broadcast == 4711);
        }

        public void Dispose()
        {
            // The bridge is closed first, with exitEnvironment false so the test process keeps
            // running; the clients are closed after it.
            _bridge.ReadyForClose(ProcessExitCodes.Success, exitEnvironment: false);
            foreach (var client in _clients)
                client.Close();
            // An IOException on delete is ignored so that a file still held open does not fail the
            // test during cleanup.
            try { Directory.Delete(_workDir, true); } catch (IOException) { }
        }
    }
}
