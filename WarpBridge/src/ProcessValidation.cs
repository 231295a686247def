using System;
using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace WarpBridge
{
    /// <summary>
    /// Checks the bridge process before any sign-in: the running executable must carry a
    /// code-signing certificate (exit code CertCheckFailed otherwise). A debug start skips the check.
    /// </summary>
    internal static class ProcessValidation
    {
        internal static bool ValidateProcess(bool isDebug)
        {
            if (isDebug)
            {
                return true;
            }
            try
            {
                // Throws when the file carries no signature (and where the platform cannot read
                // Authenticode signatures).
                var certificate = X509Certificate.CreateFromSignedFile(Environment.ProcessPath);
                return certificate != null;
            }
            catch (Exception ex)
            {
                Log.Warning($"[{Environment.CurrentManagedThreadId}] ProcessValidation: executable signature could not be verified: {ex.Message}");
                return false;
            }
        }
    }
}
