using System.Collections.Generic;
using UI.VisualLighting.Common.Failures;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Notices;

/// <summary>
/// Builds sign-in and license <see cref="InfoBarNotice"/> values.
/// </summary>
internal static class AccountNotices
{
    /// <summary>
    /// Returns null whenever showBar is false, even if a failure is given. A workflow failure
    /// overrides both the surface and authErrorMessage.
    /// </summary>
    public static InfoBarNotice? SignInFailed(
        NoticeSurface surface,
        bool showBar,
        string? authErrorMessage,
        WorkflowFailure? workflowFailure = null,
        IReadOnlyList<InfoBarAction>? actions = null)
    {
        if (!showBar)
            return null;

        if (workflowFailure is not null)
            return InfoBarNotice.FromFailure(workflowFailure, actions);

        // Only the Export page (the startup surface) replaces a null or whitespace message with fallback text. Other surfaces
        // show authErrorMessage as is, or an empty message when it is null.
        return surface == NoticeSurface.ExportPage
            ? new InfoBarNotice(
                InfoBarSeverity.Error,
                "Unable to Sign In",
                string.IsNullOrWhiteSpace(authErrorMessage)
                    ? "We couldn't verify your user credentials. Please try again."
                    : authErrorMessage,
                IsClosable: true)
            : new InfoBarNotice(
                InfoBarSeverity.Error,
                "Sign-in failed",
                authErrorMessage ?? string.Empty,
                IsClosable: true);
    }

    /// <summary>
    /// Returns null when there is no license error. Only the Export page (startup) wording points the user to
    /// Account.
    /// </summary>
    public static InfoBarNotice? LicenseUnavailable(NoticeSurface surface, bool hasLicenseError)
    {
        if (!hasLicenseError)
            return null;

        var message = surface == NoticeSurface.ExportPage
            ? "The licensing server could not validate your license. Go to Account to sign out and sign back in to retry."
            : "The licensing server could not be reached or rejected the request. Sign out and sign back in to retry.";

        return new InfoBarNotice(InfoBarSeverity.Warning, "License Unavailable", message);
    }
}
