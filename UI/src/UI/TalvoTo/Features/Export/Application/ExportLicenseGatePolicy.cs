/*
 * Stateless decision helpers for the Export page's license gates and trial banner, turning license
 * flags and messages into a yes/no or the banner text.
 */
namespace UI.TalvoTo.Features.Export.Application;

internal static class ExportLicenseGatePolicy
{
    internal const string TrialBannerSecondaryMessage = "Purchase a license to continue using all features.";

    internal static bool IsExpiredOrWelcomeGate(bool requiresWelcomeGate, bool isLicenseBlocked)
    {
        return requiresWelcomeGate || isLicenseBlocked;
    }

    internal static bool IsUnsupportedFileVersionGate(bool isVisualFileVersionSupported)
    {
        return !isVisualFileVersionSupported;
    }

    internal static bool ShowTrialBanner(bool requiresWelcomeGate, bool isActiveTrial, string primaryMessage)
    {
        return !requiresWelcomeGate
               && isActiveTrial
               && !string.IsNullOrEmpty(primaryMessage);
    }

    /// <summary>
    /// A value of 3 gives "Your trial will expire in 3 day(s)."; null falls back to the wording
    /// without a count.
    /// </summary>
    internal static string TrialBannerPrimaryMessage(int? licenseDaysRemaining)
    {
        return licenseDaysRemaining.HasValue
            ? $"Your trial will expire in {licenseDaysRemaining} day(s)."
            : "Your trial will expire soon.";
    }

    internal static string TrialBannerMessage(string notificationMessage, string warningMessage)
    {
        // Notification text wins over warning text; when both are null the empty result fails
        // ShowTrialBanner's message check.
        return notificationMessage ?? warningMessage ?? string.Empty;
    }
}
