/*
 * Client-side contract for talking to the bridge: one-way commands and data, an awaited command
 * that yields an AcknowledgmentStatus, status requests and broadcasts, and events for incoming
 * commands and data.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using Turbolift.WarpClasses;

namespace Turbolift
{
  public interface IClientBridgeConnection
  {
    void Close();
    bool IsConnected();
    void RequestStatus(WarpComponent target);
    void SendCommand(PipeCommand command);

    /// <summary>
    /// When only the command is given, the call targets the bridge with no payload type, a null
    /// payload and a null timeout.
    /// </summary>
    Task<AcknowledgmentStatus> SendCommandAsync(
        WarpCommand command,
        WarpComponent target = WarpComponent.BRIDGE,
        WarpPayloadType payloadType = WarpPayloadType.NONE,
        byte[] payload = null,
        TimeSpan? timeout = default);

    void SendData(object data, WarpComponent target);
    void BroadcastStatus(WarpStatus status);

    event EventHandler ReceiveCommand;
    event ReceiveDataEventHandler ReceiveData;

    [EditorBrowsable(EditorBrowsableState.Never)]
    void RegisterRpcResponseHandler(Action<PipeCommand> handler);

    [EditorBrowsable(EditorBrowsableState.Never)]
    void RegisterRpcRequestHandler(Action<PipeCommand> handler);

    public delegate void ReceiveDataEventHandler(object data, ReceiveDataEventArgs args);
  }
}
