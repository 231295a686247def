/*
 * Process exit codes: zero means success, positive values name specific failures and minus one is
 * a generic error.
 */
namespace WarpBridge
{
    internal enum ProcessExitCodes
    {
        Success = 0,

        CertCheckFailed = 1,

        Unauthorized = 2,

        EngineStartFailed = 3,

        Unauthenticated = 4,

        RpcClientTimeout = 5,

        Error = -1
    }
}
