/*
 * Answers the gRPC auth calls from the WarpBridge singleton: ConnectWaitForAuth flags the client
 * as connected, awaits validation, stores its result as an int exit code and returns the shared
 * AuthResult, while GetAuthStatus reads that result without waiting.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using Turbolift.ServiceConnections.Service;
using Turbolift.WarpClasses;

namespace WarpBridge.ServiceConnections.Service;

public class AuthService : IAuthService
{
    async ValueTask<WarpAuthResult?> IAuthService.ConnectWaitForAuth()
    {
        Log.Debug($"[{Environment.CurrentManagedThreadId}] AuthService: ConnectWaitForAuth called from Client");
        WarpBridge.Instance().IsGrpcClientConnected = true;
        Log.Debug($"[{Environment.CurrentManagedThreadId}] AuthService: Awaiting Validate_Authenticate_Authorize");
        // AuthResult is read only after this await completes, so the caller gets the state
        // Validate_Authenticate_Authorize left behind.
        WarpBridge.Instance().AuthExitCode =
            (int)await WarpBridge.Instance().Validate_Authenticate_Authorize();
        Log.Debug($"[{Environment.CurrentManagedThreadId}] AuthService: Returned from Validate_Authenticate_Authorize");
        return WarpBridge.Instance().AuthResult;
    }

    WarpAuthResult? IAuthService.GetAuthStatus()
    {
        return WarpBridge.Instance().AuthResult;
    }
}
