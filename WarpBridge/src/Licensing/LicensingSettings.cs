/*
 * Derives the licensing service base URL for a build environment: the ID is normalized by
 * BridgeEnvironment, and its host prefix is inserted right after "www" in the host name.
 */
using WarpBridge.Authorization;

namespace WarpBridge.Licensing
{
    internal sealed class LicensingSettings
    {
        public LicensingSettings(int environment)
        {
            // EnvironmentId stores the normalized value, not the raw argument.
            EnvironmentId = BridgeEnvironment.NormalizeForBuild(environment);
            var hostPrefix = BridgeEnvironment.GetHostPrefix(EnvironmentId);
            ActivationBaseUrl = "https://www" + hostPrefix + ".vendor-portal.example/Services/Auth";
        }

        public int EnvironmentId { get; }

        public string ActivationBaseUrl { get; }
    }
}
