using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The keys of the account's preferences the export page reads.</summary>
public static class CloudPreferenceDisplayKeys
{
    public const string ExportRevitLightingFixturesToVisualLighting = "ExportRevitLightingFixturesToVisualLighting";
}

/// <summary>How a preference fetch ended.</summary>
public enum CloudPreferenceFetchTerminalReason
{
    Success,
    SessionLogoutDuringFetch,
    Unavailable,
}

/// <summary>A fetch's end and the values it returned (null when none).</summary>
public sealed record CloudPreferenceFetchOutcome(CloudPreferenceFetchTerminalReason TerminalReason, IReadOnlyDictionary<string, string>? Values);

/// <summary>
/// Reads the account's preferences kept online. No preference service is reachable from this
/// build: a signed-in fetch ends as unavailable (the page keeps its local setting), one whose
/// account signed out ends as a logout.
/// </summary>
public static class CloudPreferences
{
    public static Task<CloudPreferenceFetchOutcome> RunAsync(string key, AccountService sessionLogoutGuard, CancellationToken cts)
    {
        cts.ThrowIfCancellationRequested();
        var reason = sessionLogoutGuard.IsSignedIn
            ? CloudPreferenceFetchTerminalReason.Unavailable
            : CloudPreferenceFetchTerminalReason.SessionLogoutDuringFetch;
        return Task.FromResult(new CloudPreferenceFetchOutcome(reason, null));
    }
}
