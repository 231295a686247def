using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Turbolift;
using Turbolift.WarpClasses;
using Warp.BridgeCore.Models;

namespace UI.Shell.Tests;

/// <summary>The add-in's bridge manager on its own pipe client, with Turbolift's server pipe playing the bridge.</summary>
public sealed class BridgeManagerTests : IAsyncLifetime
{
    private readonly ServerPipeConnection bridgeEnd;
    private readonly BridgeManager manager = new(NullLogger.Instance, false, BridgeCallbackDispatcher.Inline, new BridgeProcessMonitor());

    public BridgeManagerTests()
    {
        var guid = Guid.NewGuid();
        bridgeEnd = new ServerPipeConnection(guid, WarpComponent.REVIT);
        // The pipe name Start hands to the bridge process it starts.
        typeof(BridgeManager).GetField("guid", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(manager, guid);
    }

    // Connected off the test's synchronization context, as WarpBridge.Tests start their pipe workers.
    public Task InitializeAsync() => Task.Run(manager.ReconnectBridge);

    public async Task DisposeAsync()
    {
        await manager.CloseBridgeAsync();
        bridgeEnd.Close();
    }

    [Fact]
    public void The_designers_status_relayed_by_the_bridge_connects_then_disconnects_the_designer()
    {
        var designer = new BlockingCollection<bool>();
        manager.ConnectionChanged += (_, e) => { if (e.Component == WarpComponent.DESIGNER) designer.Add(e.IsConnected); };
        // The designer's BroadcastStatus, as the bridge relays it to the add-in (WarpBridge.BroadcastCommand).
        foreach (var status in new[] { WarpStatus.OPEN, WarpStatus.CLOSED })
            bridgeEnd.SendCommand(new PipeCommand(WarpCommand.STATUS, WarpComponent.DESIGNER, WarpComponent.REVIT, WarpPayloadType.STATUS, status.ToBytes()));

        Assert.True(designer.TryTake(out var opened, TimeSpan.FromSeconds(20)) && opened);
        Assert.True(designer.TryTake(out var closed, TimeSpan.FromSeconds(20)) && !closed);
    }

    [Fact]
    public async Task The_project_the_add_in_sends_is_addressed_to_the_designer()
    {
        Assert.True(manager.SendWarpRevitDocument(new WarpRevitDocument()));

        // The bridge stores, preprocesses and forwards a Revit document only on its way to the designer (RelayRevitDocument).
        PipeCommand? sent = null;
        for (var tries = 0; sent is null && tries < 100; tries++)
        {
            await Task.Delay(200);
            lock (bridgeEnd.ReadLock) sent = bridgeEnd.ReadQueue.FirstOrDefault(c => c.PayloadType == WarpPayloadType.WARPREVITDOC);
        }
        Assert.Equal(WarpComponent.DESIGNER, sent?.Target);
    }
}
