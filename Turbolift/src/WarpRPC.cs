/*
 * Sends RPC calls over a client bridge connection and matches each reply to its caller. Attach
 * wires HandleRpcResponse into the connection. Each call wraps its serialized argument in an
 * RpcEnvelope, tags the pipe command with a new correlation id, and parks a TaskCompletionSource
 * under that id. The response handler completes that task. The caller then deserializes the reply
 * into the typed result, or throws on an error or a timeout. The typed helpers build protobuf
 * arguments and target either the bridge or the Revit component.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ProtoBuf;
using Serilog;
using Turbolift.Exceptions;
using Turbolift.WarpClasses;

namespace Turbolift;

public class WarpRPC
{
    public static readonly TimeSpan DefaultRpcTimeout = TimeSpan.FromSeconds(30);

    private readonly IClientBridgeConnection _connection;
    private readonly WarpComponent _endpoint;
    /// <summary>
    /// Calls awaiting a reply, keyed by correlation id. An entry is removed by the response handler
    /// or by the caller's finally block, whichever comes first.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RpcResponseEnvelope>> _pendingRpcCalls
        = new();

    internal WarpRPC(IClientBridgeConnection connection, WarpComponent endpoint)
    {
        _connection = connection;
        _endpoint = endpoint;
    }

    /// <summary>
    /// Use this rather than the constructor, since only Attach registers the response handler.
    /// Without it, no call could complete and every call would time out.
    /// </summary>
    public static WarpRPC Attach(IClientBridgeConnection pipe, WarpComponent endpoint)
    {
        var rpc = new WarpRPC(pipe, endpoint);
        pipe.RegisterRpcResponseHandler(rpc.HandleRpcResponse);
        return rpc;
    }

    // ------------------------------------------------------------------
    // Response routing
    // ------------------------------------------------------------------

    internal void HandleRpcResponse(PipeCommand command)
    {
        if (command.CorrelationId == null)
        {
            Log.Warning($"[{Environment.CurrentManagedThreadId}] WarpRPC: Received RPC_RESPONSE with no CorrelationId");
            return;
        }

        // Removal and completion happen together, so a duplicate response that arrives later finds
        // no entry and is only logged.
        if (_pendingRpcCalls.TryRemove(command.CorrelationId, out var tcs))
        {
            if (command.Payload != null && command.PayloadType == WarpPayloadType.RPC)
            {
                var envelope = RpcResponseEnvelope.Deserialize(command.Payload);
                tcs.TrySetResult(envelope);
            }
            else
            {
                // The call still completes here, with an envelope built from the error text,
                // rather than being left to time out.
                tcs.TrySetResult(new RpcResponseEnvelope("Invalid RPC response payload"));
            }

            Log.Debug($"[{Environment.CurrentManagedThreadId}] WarpRPC: RPC_RESPONSE matched for correlationId {command.CorrelationId}");
            return;
        }

        Log.Warning($"[{Environment.CurrentManagedThreadId}] WarpRPC: RPC_RESPONSE with unknown correlationId {command.CorrelationId}");
    }

    // ------------------------------------------------------------------
    // Envelope-level RPC
    // ------------------------------------------------------------------

    internal async Task<TResponse> SendRpcRequest<TRequest, TResponse>(
        RpcMethodDescriptor<TRequest, TResponse> method,
        WarpComponent target,
        byte[]? argumentPayload = null,
        TimeSpan? timeout = null)
    {
        // The descriptor fixes TResponse at compile time; only its name goes on the wire.
        return await SendRpcRequest<TResponse>(method.Name, target, argumentPayload, timeout);
    }

    private async Task<TResponse> SendRpcRequest<TResponse>(
        string method,
        WarpComponent target,
        byte[]? argumentPayload = null,
        TimeSpan? timeout = null)
    {
        var envelope = new RpcEnvelope(method, argumentPayload);
        var correlationId = Guid.NewGuid().ToString();

        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the thread
        // that delivers the response, so HandleRpcResponse returns without running caller code.
        var tcs = new TaskCompletionSource<RpcResponseEnvelope>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a fast reply cannot arrive before it exists.
        _pendingRpcCalls[correlationId] = tcs;

        try
        {
            var command = new PipeCommand(WarpCommand.RPC_REQUEST, _endpoint, target,
                WarpPayloadType.RPC, envelope.Serialize())
            { CorrelationId = correlationId };

            _connection.SendCommand(command);
            Log.Debug($"[{Environment.CurrentManagedThreadId}] WarpRPC: Sent RPC_REQUEST '{method}' to {target} with correlationId {correlationId}");

            // With a null timeout, a call waits DefaultRpcTimeout, 30 seconds, before throwing
            // RpcTimeoutException.
            var effectiveTimeout = timeout ?? DefaultRpcTimeout;
            using var cts = new CancellationTokenSource(effectiveTimeout);
            var timeoutTask = Task.Delay(effectiveTimeout, cts.Token);

            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
            if (completedTask == tcs.Task)
            {
                // Stops the pending delay so its timer does not linger after the reply.
                cts.Cancel();
                var response = await tcs.Task;

                if (!response.Success)
                {
                    throw new RpcException(response.ErrorMessage
                        ?? "RPC call failed with no error message");
                }

                // An empty payload yields default, which is null for reference types such as the
                // Warp result classes.
                if (response.ResponsePayload == null || response.ResponsePayload.Length == 0)
                {
                    return default!;
                }

                using var ms = new MemoryStream(response.ResponsePayload);
                return Serializer.Deserialize<TResponse>(ms);
            }

            // Reaching here means the delay finished first. The finally block discards the entry,
            // so a later reply is only logged as unknown.
            throw new RpcTimeoutException(method, effectiveTimeout);
        }
        finally
        {
            // Runs on success, error and timeout alike, so abandoned ids do not pile up.
            _pendingRpcCalls.TryRemove(correlationId, out _);
        }
    }

    // ------------------------------------------------------------------
    // Typed convenience helpers
    // ------------------------------------------------------------------

    public async Task<WarpAuthResult> SignOut(TimeSpan? timeout = default)
    {
        // A default request has Interactive set to true, so its bytes are never empty.
        var request = new WarpAuthRequest();
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, request);

        return await SendRpcRequest(RpcMethods.SignOut, WarpComponent.BRIDGE, ms.ToArray(), timeout);
    }

    public async Task<WarpAuthResult> ChangeUser(TimeSpan? timeout = default)
    {
        var request = new WarpAuthRequest();
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, request);

        return await SendRpcRequest(RpcMethods.ChangeUser, WarpComponent.BRIDGE, ms.ToArray(), timeout);
    }

    public async Task<WarpLicenseResult> GetLicense(
        string appVersion,
        bool forceRefresh = false,
        TimeSpan? timeout = default)
    {
        var request = new WarpLicenseRequest { AppVersion = appVersion, ForceRefresh = forceRefresh };
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, request);

        return await SendRpcRequest(RpcMethods.GetLicense, WarpComponent.BRIDGE, ms.ToArray(), timeout);
    }

    public async Task<RevitViewDataResponse> GetRevitViewData(
        long viewId,
        TimeSpan? timeout = default)
    {
        var request = new GetRevitViewDataRequest(viewId);
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, request);

        // Unlike the other helpers, this call is answered by the Revit component, not the bridge.
        return await SendRpcRequest(RpcMethods.GetRevitViewData, WarpComponent.REVIT, ms.ToArray(), timeout);
    }
}
