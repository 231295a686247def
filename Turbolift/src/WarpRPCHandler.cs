/*
 * Serves incoming RPC requests for one endpoint. Attach hooks HandleRpcRequest into the
 * connection. Register stores a delegate per method name that deserializes the argument bytes into
 * TRequest, awaits the user handler and serializes its result. HandleRpcRequest unpacks the
 * envelope, looks up the delegate by method name, and replies with an RPC_RESPONSE that carries
 * the request's correlation id and either the result or an error text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using ProtoBuf;
using Serilog;
using Turbolift.Exceptions;

namespace Turbolift;

public class WarpRPCHandler
{
    private readonly WarpComponent _endpoint;
    /// <summary>
    /// Keyed by method name. Registering a name again replaces its earlier handler.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<byte[], Task<byte[]>>> _handlers = new();

    internal WarpRPCHandler(WarpComponent endpoint)
    {
        _endpoint = endpoint;
    }

    public static WarpRPCHandler Attach(IClientBridgeConnection pipe, WarpComponent endpoint)
    {
        var handler = new WarpRPCHandler(endpoint);
        pipe.RegisterRpcRequestHandler(cmd =>
        {
            // Responses go back through the same connection that delivered the request.
            handler.HandleRpcRequest(cmd, pipe.SendCommand);
        });

        return handler;
    }

    public void Register<TRequest, TResponse>(
        RpcMethodDescriptor<TRequest, TResponse> method,
        Func<TRequest, Task<TResponse>> handler)
    {
        Register(method.Name, handler);
    }

    private void Register<TRequest, TResponse>(
        string methodName,
        Func<TRequest, Task<TResponse>> handler)
    {
        _handlers[methodName] = async (argumentPayload) =>
        {
            TRequest args;
            // An absent or empty argument reaches the handler as default(TRequest), which is null
            // for class types.
            if (argumentPayload == null || argumentPayload.Length == 0)
            {
                args = default!;
            }
            else
            {
                using var ms = new MemoryStream(argumentPayload);
                args = Serializer.Deserialize<TRequest>(ms);
            }

            var result = await handler(args);

            using var responseMs = new MemoryStream();
            Serializer.Serialize(responseMs, result);
            return responseMs.ToArray();
        };

        Log.Debug($"[{Environment.CurrentManagedThreadId}] WarpRPCHandler: Registered handler for '{methodName}'");
    }

    // ------------------------------------------------------------------
    // Handling
    // ------------------------------------------------------------------

    internal async void HandleRpcRequest(PipeCommand command, Action<PipeCommand> sendResponse)
    {
        // A missing correlation id is echoed as an empty string, which WarpRPC's routing will not
        // match to any pending Guid id.
        var correlationId = command.CorrelationId ?? "";
        // Declared outside the try so the error log can name the method once it is known.
        var method = "";

        try
        {
            if (command.Payload == null || command.PayloadType != WarpPayloadType.RPC)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] WarpRPCHandler: RPC_REQUEST with invalid payload");
                sendResponse(CreateErrorResponse(correlationId, command.Source, "Invalid RPC request payload"));
                return;
            }

            var envelope = RpcEnvelope.Deserialize(command.Payload);
            method = envelope.Method;

            if (!_handlers.TryGetValue(method, out var handler))
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] WarpRPCHandler: No handler registered for '{method}'");
                sendResponse(CreateErrorResponse(correlationId, command.Source, "No handler registered for method '" + method + "'"));
                return;
            }

            Log.Debug($"[{Environment.CurrentManagedThreadId}] WarpRPCHandler: Dispatching '{method}' from {command.Source}");

            // Deserialization, the user handler and serialization all run inside this call. Any
            // exception they throw becomes an error response carrying its message.
            var responsePayload = await handler(envelope.ArgumentPayload);

            var rpcResponse = new RpcResponseEnvelope(responsePayload);

            var response = new PipeCommand(WarpCommand.RPC_RESPONSE, _endpoint, command.Source,
                WarpPayloadType.RPC, rpcResponse.Serialize())
            { CorrelationId = correlationId };

            sendResponse(response);
            Log.Debug($"[{Environment.CurrentManagedThreadId}] WarpRPCHandler: Sent response for '{method}' to {command.Source}");
        }
        catch (Exception ex)
        {
            Log.Error($"[{Environment.CurrentManagedThreadId}] WarpRPCHandler: Handler for '{method}' threw: {ex}");
            sendResponse(CreateErrorResponse(correlationId, command.Source, ex.Message));
        }
    }

    /// <summary>
    /// Error replies reuse the request's correlation id and go back to its source, so the caller's
    /// pending call completes instead of timing out.
    /// </summary>
    private PipeCommand CreateErrorResponse(
        string correlationId,
        WarpComponent target,
        string errorMessage)
    {
        var rpcResponse = new RpcResponseEnvelope(errorMessage);

        return new PipeCommand(WarpCommand.RPC_RESPONSE, _endpoint, target,
            WarpPayloadType.RPC, rpcResponse.Serialize())
        { CorrelationId = correlationId };
    }
}
