using System;
using System.Threading;
using ProtoBuf.Grpc.Server;
using Serilog;
using WarpBridge.ServiceConnections.Service;
using Turbolift.ServiceConnections.Service;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace WarpBridge.ServiceConnections;

public class GrpcServer
{
    private WebApplication server;
    private Thread serverThread;
    private const int Port = 5295;
    private readonly CancellationTokenSource cts = new();

    public GrpcServer()
    {
        StartService();
    }

    private void StartService()
    {
        // A background thread does not keep the process alive on exit, so StopAsync is needed for
        // a clean shutdown.
        serverThread = new Thread(ServerThread);
        serverThread.IsBackground = true;
        serverThread.Start();
    }

    private void ServerThread()
    {
        var builder = WebApplication.CreateBuilder();
        
        // Configure Kestrel for HTTP/2 (required by gRPC)
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.ListenLocalhost(Port, listenOptions =>
            {
                // HTTP/2 only, with no TLS: clients must connect with prior-knowledge HTTP/2 to
                // localhost.
                listenOptions.Protocols = HttpProtocols.Http2;
            });
        });
        
        builder.Services.AddCodeFirstGrpc();
        server = builder.Build();
        server.MapGrpcService<AuthService>();
        // Startup is waited on, but the shutdown wait is not awaited, so this thread returns right
        // after startup; the server lives on until cts is cancelled or StopAsync is called.
        try
        {
            server.StartAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] gRPC: Error starting server");
            return;
        }
        _ = server.WaitForShutdownAsync(cts.Token);
        Log.Information($"[{Environment.CurrentManagedThreadId}] gRPC: server started on port {Port}");
    }

    public async Task StopAsync()
    {
        if (server != null)
        {
            try
            {
                // Cancelling the token first ends the shutdown wait started on the server thread before
                // the host is stopped and disposed.
                cts.Cancel();
                await server.StopAsync();
                await server.DisposeAsync();
                Log.Information($"[{Environment.CurrentManagedThreadId}] gRPC: server stopped successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[{Environment.CurrentManagedThreadId}] gRPC: Error stopping server");
            }
        }
        
        if (serverThread != null && serverThread.IsAlive)
        {
            // Join returns quickly because ServerThread ends once the server has been started.
            serverThread.Join();
            serverThread = null;
        }
    }
}
