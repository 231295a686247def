using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Turbolift;
using Warp.BridgeCore.Models;

namespace UI.Part2.Tests;

/// <summary>The add-in's bridge manager on its own pipe client, with Turbolift's server pipe playing the bridge.</summary>
public sealed class BridgeManagerTests
{
    [Fact]
    public async Task The_designers_status_relayed_by_the_bridge_connects_then_disconnects_the_designer()
    {
        var guid = Guid.NewGuid();
        var bridgeEnd = new ServerPipeConnection(guid, WarpComponent.REVIT);
        var manager = new BridgeManager(NullLogger.Instance, false, BridgeCallbackDispatcher.Inline, new BridgeProcessMonitor());
        // The pipe name Start hands to the bridge process it starts.
        typeof(BridgeManager).GetField("guid", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(manager, guid);
        var designer = new BlockingCollection<bool>();
        manager.ConnectionChanged += (_, e) => { if (e.Component == WarpComponent.DESIGNER) designer.Add(e.IsConnected); };
        try
        {
            manager.ReconnectBridge();
            // The designer's BroadcastStatus, as the bridge relays it to the add-in (WarpBridge.BroadcastCommand).
            foreach (var status in new[] { WarpStatus.OPEN, WarpStatus.CLOSED })
                bridgeEnd.SendCommand(new PipeCommand(WarpCommand.STATUS, WarpComponent.DESIGNER, WarpComponent.REVIT, WarpPayloadType.STATUS, status.ToBytes()));

            Assert.True(designer.TryTake(out var opened, TimeSpan.FromSeconds(20)) && opened);
            Assert.True(designer.TryTake(out var closed, TimeSpan.FromSeconds(20)) && !closed);
        }
        finally
        {
            await manager.CloseBridgeAsync();
            bridgeEnd.Close();
        }
    }
}
