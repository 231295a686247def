using System.Collections.Generic;
using UI.VisualLighting.Common.Failures;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Notices;

/// <summary>
/// Notice constructors for account- and license-related messaging, shared by the Account page
/// and the Page 1 modal dialogs.
/// </summary>
internal static class AccountNotices
{
	/// <summary>
	/// The Error InfoBar shown when account sign-in fails. For the Page 1 dialog the title is fixed
	/// and the description falls back to a generic message; the caller decides whether to show it.
	/// On the Account page the description tracks the latest auth error.
	/// </summary>
	public static InfoBarNotice? SignInFailed(NoticeSurface surface, bool showBar,
		string? authErrorMessage, WorkflowFailure? workflowFailure = null,
		IReadOnlyList<InfoBarAction>? actions = null)
	{
		// showBar is checked before anything else, so a false value suppresses even a supplied
		// workflow failure.
		if (!showBar) return null;
		// A workflow failure outranks the surface wording; the actions list is used only on this
		// path.
		if (workflowFailure is not null)
			return InfoBarNotice.FromFailure(workflowFailure, actions);
		// On the Account page a null auth message yields an empty description rather than the
		// generic text.
		if (surface == NoticeSurface.AccountPage)
			return new InfoBarNotice(InfoBarSeverity.Error, "Sign-in failed",
				authErrorMessage ?? string.Empty, true);

		// Empty or whitespace-only auth messages fall back to the generic credentials text on
		// non-Account surfaces.
		return new InfoBarNotice(InfoBarSeverity.Error, "Unable to Sign In",
			string.IsNullOrWhiteSpace(authErrorMessage)
				? "We couldn't verify your user credentials. Please try again."
				: authErrorMessage,
			true);
	}

	/// <summary>
	/// The Warning InfoBar shown when the account data can't be read, or the licensing server can't
	/// validate the license. The wording differs slightly per surface, and the Page 1 dialog
	/// passes <paramref name="hasLicenseError"/> so no bar shows when there is no failure.
	/// </summary>
	public static InfoBarNotice? LicenseUnavailable(NoticeSurface surface, bool hasLicenseError)
	{
		if (!hasLicenseError) return null;
		// Every surface other than Account gets the wording that points the user to Account.
		return new InfoBarNotice(InfoBarSeverity.Warning, "License Unavailable",
			surface != NoticeSurface.AccountPage
				? "The licensing server could not validate your license. Go to Account to sign out and sign back in to retry."
				: "The licensing server could not be reached or rejected the request. Sign out and sign back in to retry.",
			false);
	}
}
