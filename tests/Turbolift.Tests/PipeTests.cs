/*
 * Exercises the named-pipe link between a bridge-side ServerPipeConnection and a component-side
 * ClientPipeConnection. Each test pairs both ends by a fresh Guid and a WarpComponent. The bridge
 * end is read by polling its ReadQueue under ReadLock. The client end reports incoming data
 * through its ReceiveData event, or by completing tasks matched on CorrelationId. The last test
 * plays the bridge itself, forwarding an RPC request from one server end to the other and the
 * reply back, so WarpRPC and WarpRPCHandler run end to end.
 */
using Turbolift;
using Turbolift.WarpClasses;

namespace Turbolift.Tests;

public class PipeTests
{
    /// <summary>
    /// This is the upper bound for every wait in these tests: polling in Take, the event wait, the
    /// connection and the async calls.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Polls until a command of the wanted kind arrives, or throws TimeoutException once Wait runs
    /// out. Commands of any other kind are dequeued and dropped, so a later Take cannot find one
    /// that was skipped over.
    /// </summary>
    static PipeCommand Take(IServerPipeConnection server, WarpCommand command)
    {
        var until = DateTime.UtcNow + Wait;
        while (DateTime.UtcNow < until)
        {
            lock (server.ReadLock)
            {
                if (server.ReadQueue.Count > 0)
                {
                    var next = server.ReadQueue.Dequeue();
                    if (next.Command == command)
                        return next;
                }
            }
            // Sleeping outside the lock lets the pipe reader enqueue between polls.
            Thread.Sleep(20);
        }
        throw new TimeoutException($"no {command} reached the bridge end");
    }

    [Fact]
    public void BridgeAndClientExchangeCommandsOverTheNamedPipe()
    {
        var guid = Guid.NewGuid();
        var server = new ServerPipeConnection(guid, WarpComponent.DESIGNER);
        var client = new ClientPipeConnection(guid, WarpComponent.DESIGNER);
        try
        {
            var received = new TaskCompletionSource<(object Data, ReceiveDataEventArgs Args)>();
            // TrySetResult is used so that a second delivery does not throw on the task that is
            // already completed.
            client.ReceiveData += (data, args) => received.TrySetResult((data, args));

            // Client to bridge: the target the client named survives the trip (the bridge relays by it).
            client.SendCommand(new PipeCommand(WarpCommand.RECEIVEDATA, WarpComponent.DESIGNER, WarpComponent.REVIT, "hello bridge"));
            var atBridge = Take(server, WarpCommand.RECEIVEDATA);
            Assert.Equal(WarpComponent.DESIGNER, atBridge.Source);
            Assert.Equal(WarpComponent.REVIT, atBridge.Target);
            Assert.Equal("hello bridge", (string)atBridge.GetData());

            // Bridge to client: data arrives through the ReceiveData event.
            server.SendString(WarpComponent.DESIGNER, "hello designer");
            Assert.True(received.Task.Wait(Wait));
            Assert.Equal("hello designer", received.Task.Result.Data);
            Assert.Equal(WarpPayloadType.STRING, received.Task.Result.Args.PayloadType);
        }
        finally
        {
            client.Close();
            server.Close();
        }
    }

    [Fact]
    public void AClientThatClosesItsPipeLeavesTheEndOfStreamMarkerForTheBridge()
    {
        var guid = Guid.NewGuid();
        var server = new ServerPipeConnection(guid, WarpComponent.DESIGNER);
        var client = new ClientPipeConnection(guid, WarpComponent.DESIGNER);
        try
        {
            // Waiting for the connection first means the client's close reaches a connected bridge
            // end, which then queues the marker.
            Assert.True(SpinWait.SpinUntil(() => server.IsConnected, Wait));
            client.Close();
            // The bridge's reading worker closes the pipe on NULL (WarpBridge.StartReadingWorker).
            Assert.Equal(WarpComponent.DESIGNER, Take(server, WarpCommand.NULL).Source);
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public async Task SendCommandAsyncReturnsTheStatusTheBridgeAcknowledges()
    {
        var guid = Guid.NewGuid();
        var server = new ServerPipeConnection(guid, WarpComponent.REVIT);
        var client = new ClientPipeConnection(guid, WarpComponent.REVIT);
        try
        {
            // The trailing Wait is the call's timeout. The task resolves only when a reply with
            // the same CorrelationId comes back.
            var pending = client.SendCommandAsync(WarpCommand.SAVEPROJECT, WarpComponent.BRIDGE, WarpPayloadType.STRING, "C:/p.rwarp".ToBytes(), Wait);
            var request = Take(server, WarpCommand.SAVEPROJECT);
            Assert.NotNull(request.CorrelationId);

            // The acknowledgment copies the request's CorrelationId and carries the Busy status as
            // bytes, with ACKNOWLEDGMENTSTATUS as the payload type.
            server.SendCommand(new PipeCommand(WarpCommand.ACKNOWLEDGE, WarpComponent.BRIDGE, WarpComponent.REVIT,
                WarpPayloadType.ACKNOWLEDGMENTSTATUS, AcknowledgmentStatus.Busy.ToBytes()) { CorrelationId = request.CorrelationId });

            Assert.Equal(AcknowledgmentStatus.Busy, await pending);
        }
        finally
        {
            client.Close();
            server.Close();
        }
    }

    [Fact]
    public async Task RpcRoundTripBetweenTwoComponentsThroughTheBridgePipes()
    {
        var guid = Guid.NewGuid();
        var designerEnd = new ServerPipeConnection(guid, WarpComponent.DESIGNER);
        var revitEnd = new ServerPipeConnection(guid, WarpComponent.REVIT);
        var designer = new ClientPipeConnection(guid, WarpComponent.DESIGNER);
        var revit = new ClientPipeConnection(guid, WarpComponent.REVIT);
        try
        {
            // The Revit side answers GetRevitViewData by echoing the requested view id with one
            // view-dependent element.
            var handler = WarpRPCHandler.Attach(revit, WarpComponent.REVIT);
            handler.Register(RpcMethods.GetRevitViewData, request =>
                Task.FromResult(new RevitViewDataResponse(request.ViewId,
                    [new WarpViewDependentElement { Id = 7, Name = "Legend", CategoryId = 3 }])));
            var rpc = WarpRPC.Attach(designer, WarpComponent.DESIGNER);

            // The view id 42 sent here is echoed back by the handler, and the ViewId assertion
            // checks it.
            var call = rpc.GetRevitViewData(42, Wait);

            // The test plays the bridge: pass the request to Revit and the reply back.
            var request = Take(designerEnd, WarpCommand.RPC_REQUEST);
            Assert.Equal(WarpComponent.REVIT, request.Target);
            revitEnd.SendCommand(request);
            var reply = Take(revitEnd, WarpCommand.RPC_RESPONSE);
            // The matching correlation id is what lets the designer's pending call accept this
            // reply.
            Assert.Equal(request.CorrelationId, reply.CorrelationId);
            designerEnd.SendCommand(reply);

            var response = await call;
            Assert.Equal(42, response.ViewId);
            Assert.Equal("Legend", Assert.Single(response.ViewElements).Name);
        }
        finally
        {
            designer.Close();
            revit.Close();
            designerEnd.Close();
            revitEnd.Close();
        }
    }
}
