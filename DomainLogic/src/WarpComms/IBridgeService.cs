/*
 * Describes a connection service that starts pipes keyed by a Guid, reports whether it is
 * connected and sends bridge commands. It also requests Revit view data and sign-out
 * asynchronously, broadcasts status, and raises events for received commands, data, communications
 * and crashes.
 */
using DomainData;
using DomainLogic.DesignCommands;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Turbolift;
using Turbolift.WarpClasses;

namespace DomainLogic.WarpComms
{
    public interface IBridgeService
    {
        bool IsConnected { get; }
        bool Debug { get; set; }
        /// <summary>
        /// The wait flag defaults to false.
        /// </summary>
        void StartPipes(Guid guid, bool wait = false);
        void SendCommand(BridgeCommand command);
        Task<RevitViewDataResponse> GetRevitViewDataAsync(long revitViewId, CancellationToken ct = default);
        Task<WarpAuthResult> SignOutAsync(CancellationToken ct = default);
        void BroadcastStatus(WarpStatus status);

        event EventHandler<EventArgs> CommandReceived;
        event EventHandler<BridgeDataReceivedEventArgs> DataReceived;
        event EventHandler<WarpCommData> OnWarpComm;
        event EventHandler BridgeCrashed;
    }
}
