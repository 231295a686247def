/*
 * Declares the contracts for both ends of a command link. A base connection carries a cancellation
 * token and a close flag. A client bridge sends commands, data and status and raises events when
 * they arrive. A server connection adds an endpoint, connection state and a read queue, and
 * exposes the queue and its lock as separate members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Turbolift.WarpClasses;

namespace Turbolift
{
    public interface IBasePipeConnection
    {
        CancellationToken CancelToken { get; }

        bool CloseRequested { get; }

        void SendCommand(PipeCommand pipeCommand);

        void Close();
    }

    public interface IClientBridgeConnection
    {
        void Close();

        bool IsConnected();

        void RequestStatus(WarpComponent target);

        void SendCommand(PipeCommand command);

        /// <summary>
        /// Given only a command, the call goes to BRIDGE with payload type NONE and no payload. A
        /// null timeout leaves the wait length to the implementation, and the task ends with an
        /// AcknowledgmentStatus.
        /// </summary>
        Task<AcknowledgmentStatus> SendCommandAsync(
            WarpCommand command,
            WarpComponent target = WarpComponent.BRIDGE,
            WarpPayloadType payloadType = WarpPayloadType.NONE,
            byte[] payload = null,
            TimeSpan? timeout = null);

        void SendData(object data, WarpComponent target);

        void BroadcastStatus(WarpStatus status);

        event EventHandler ReceiveCommand;

        event ReceiveDataEventHandler ReceiveData;

        /// <summary>
        /// Hidden from IntelliSense, but still a member every implementer must provide.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void RegisterRpcResponseHandler(Action<PipeCommand> handler);

        [EditorBrowsable(EditorBrowsableState.Never)]
        void RegisterRpcRequestHandler(Action<PipeCommand> handler);

        public delegate void ReceiveDataEventHandler(object data, ReceiveDataEventArgs args);
    }

    public interface IServerPipeConnection : IBasePipeConnection
    {
        WarpComponent EndPoint { get; }

        bool IsClosed { get; }

        bool IsConnected { get; }

        /// <summary>
        /// Queue&lt;T&gt; does no locking of its own, so any thread that touches ReadQueue needs to
        /// hold this lock.
        /// </summary>
        object ReadLock { get; }

        Queue<PipeCommand> ReadQueue { get; }

        void SendString(WarpComponent target, string text);

        /// <summary>
        /// Adds an overload beside the base SendCommand(PipeCommand); a call with only a command
        /// sends payload type NONE with a null payload.
        /// </summary>
        void SendCommand(WarpCommand command, WarpPayloadType payloadType = WarpPayloadType.NONE, byte[] payload = null);

        void SendResponse(bool response);
    }
}
