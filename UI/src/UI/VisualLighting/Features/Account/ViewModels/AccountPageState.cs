using UI.VisualLighting.Common.Notices;

namespace UI.VisualLighting.Features.Account.ViewModels;

/// <summary>
/// AccountPageState describes the state of the account page UI.
/// </summary>
public sealed record AccountPageState
{
    /// <summary>
    /// Gets a value indicating whether the sign-in action is currently in progress.
    /// </summary>
    public bool IsLoggingIn { get; init; }

    /// <summary>
    /// Gets the current authentication notice rendered on the page.
    /// </summary>
    public InfoBarNotice? AuthNotice { get; init; }

    /// <summary>
    /// Gets the current license notice rendered on the page.
    /// </summary>
    public InfoBarNotice? LicenseNotice { get; init; }

    /// <summary>
    /// Gets a value indicating whether the authentication notice should be shown.
    /// </summary>
    public bool ShowAuthNotice => AuthNotice != null;

    /// <summary>
    /// Gets a value indicating whether the license notice should be shown.
    /// </summary>
    public bool ShowLicenseNotice => LicenseNotice != null;

    /// <summary>
    /// Gets a value indicating whether the account is signed in.
    /// </summary>
    public bool IsSignedIn { get; init; }

    /// <summary>
    /// Gets a value indicating whether the sign-in card should be shown.
    /// </summary>
    public bool ShowSignInCard { get; init; }

    /// <summary>
    /// Gets a value indicating whether the activated account card should be shown.
    /// </summary>
    public bool ShowLicenseAccountCard { get; init; }

    /// <summary>
    /// Gets a value indicating whether the purchase link should be shown.
    /// </summary>
    public bool ShowPurchaseLink { get; init; }

    /// <summary>
    /// Gets the sign-in title.
    /// </summary>
    public string SignInTitle { get; init; } = string.Empty;

    /// <summary>
    /// Gets the sign-in description.
    /// </summary>
    public string SignInDescription { get; init; } = string.Empty;
}
