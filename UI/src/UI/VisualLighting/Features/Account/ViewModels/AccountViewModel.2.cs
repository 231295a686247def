/*
 * Presents the account page's sign-in and license state as bindable properties. Almost all of them
 * are computed on each read from AccountService and the license card, so the page always shows
 * current service data without storing copies. The constructor subscribes to the service's
 * PropertyChanged, and OnAccountServicePropertyChanged maps each service property to the derived
 * properties and command enabled states that depend on it. Commands generated from the
 * RelayCommand methods pass sign-in and sign-out to the service and open external links through
 * the shell. The LogIn command sets a flag so that the next successful sign-in shows the logged-in
 * message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Account.ViewModels;

public sealed partial class AccountViewModel : ObservableObject
{
    /// <summary>
    /// The single source of every auth and license value below; its PropertyChanged events drive
    /// all change notifications raised by this class.
    /// </summary>
    private readonly AccountService _accountService;
    private readonly IAppearanceService _appearanceService;
    /// <summary>
    /// Supplies IsLicenseExpiringSoon to the purchase-link and upgrade-card logic, and rebuilds its
    /// brushes when the accent color cycles.
    /// </summary>
    private readonly LicenseCardViewModel _licenseCard;

    public LicenseCardViewModel LicenseCard => _licenseCard;

    public bool IsLoggingIn => _accountService.IsLoggingIn;
    public bool IsBridgeActive => _accountService.IsBridgeActive;
    public bool HasAuthError => _accountService.HasAuthError;
    public string? AuthErrorMessage => _accountService.AuthErrorMessage;
    /// <summary>
    /// When the auth error comes with an expired activation, the bar stays hidden, because
    /// ShowLicenseAccountCard is true in that case and the license card shows the expired state
    /// instead.
    /// </summary>
    public bool ShowAuthErrorBar => HasAuthError && !_accountService.IsExpiredActivation;

    /// <summary>
    /// A sign-in with an auth error counts as signed out here, which also disables LogOutCommand,
    /// whose CanExecute reads this property.
    /// </summary>
    public bool IsSignedIn => _accountService.IsSignedIn && !_accountService.HasAuthError;
    /// <summary>
    /// The sign-in card and the license account card never show together, and the license card
    /// wins. For example, when signed out with IsExpiredActivation true, only the license card is
    /// shown.
    /// </summary>
    public bool ShowSignInCard => !IsSignedIn && !ShowLicenseAccountCard;

    public string? LicenseName => _accountService.LicenseInfo?.Name;
    public bool HasLicenseName => !string.IsNullOrEmpty(LicenseName);
    /// <summary>
    /// An expired activation shows the card even when LicenseInfo is null.
    /// </summary>
    public bool ShowLicenseAccountCard => _accountService.LicenseInfo != null || _accountService.IsExpiredActivation;
    public bool HasLicenseInfo => _accountService.LicenseInfo != null;
    public bool IsTrialExpired => _accountService.IsTrialExpired;
    public bool IsLicenseExpired => _accountService.IsLicenseExpired;
    public bool IsSeatLimitExceeded => _accountService.IsSeatLimitExceeded;

    /// <summary>
    /// Worked values: 0 gives "Last Day", 5 gives "5 Days Left", and null gives the dash
    /// placeholder.
    /// </summary>
    public string LicenseDaysLeftText =>
        _accountService.LicenseDaysRemaining is { } days
            ? days == 0 ? "Last Day" : $"{days} Days Left"
            : "– Days Left";

    /// <summary>
    /// The pattern matches only a non-empty name, so a null or empty name falls back to "Signed
    /// in".
    /// </summary>
    public string SignedInAsText => _accountService.LicenseInfo?.Name is { Length: > 0 } n
        ? $"Signed in as {n}"
        : "Signed in";

    public string? LicenseDaysRemainingText
    {
        get
        {
            // The checks run in priority order: no license gives null, then the trial text, seat
            // limit, expired activation, warning, and notification. Because the trial check comes
            // first, a trial that is over its seat limit still shows trial days. A null result
            // hides ShowDaysRemaining.
            var lic = _accountService.LicenseInfo;
            if (lic == null) return null;
            // A trial always yields non-empty text. For example, 3 days gives "3 day(s)
            // remaining", and an unknown day count gives "Trial active".
            if (lic.Status == "trial")
                return _accountService.LicenseDaysRemaining is { } d
                    ? (d == 0 ? "Last Day" : $"{d} day(s) remaining")
                    : "Trial active";
            if (_accountService.IsSeatLimitExceeded) return _accountService.LicenseErrorMessage ?? "All license seats are currently in use.";
            if (_accountService.IsExpiredActivation) return "License expired";
            if (!string.IsNullOrEmpty(lic.WarningMessage)) return lic.WarningMessage;
            if (!string.IsNullOrEmpty(lic.NotificationMessage)) return lic.NotificationMessage;
            return null;
        }
    }

    public bool ShowDaysRemaining => IsSignedIn && !string.IsNullOrEmpty(LicenseDaysRemainingText);

    /// <summary>
    /// The first matching condition wins, so a seat-limit problem outranks a trial or invalid
    /// status. The empty result hides the badge through ShowStatusBadge.
    /// </summary>
    public string LicenseStatusBadge =>
        _accountService.IsSeatLimitExceeded        ? "No Seats Available" :
        _accountService.LicenseInfo?.Status == "trial"   ? "Trial License" :
        _accountService.LicenseInfo?.Status == "invalid" ? "License Invalid" :
        _accountService.IsExpiredActivation              ? "Expired" :
        string.Empty;

    public bool ShowStatusBadge => !string.IsNullOrEmpty(LicenseStatusBadge);

    /// <summary>
    /// The link appears only while the license card is visible, and only for a trial, an expired
    /// activation, or a license the card reports as expiring soon.
    /// </summary>
    public bool ShowPurchaseLink =>
        ShowLicenseAccountCard &&
        (_accountService.LicenseInfo?.Status == "trial" || _accountService.IsExpiredActivation || _licenseCard.IsLicenseExpiringSoon);

    /// <summary>
    /// Uses the same precedence as UpgradeCardDescription. An expired activation with an expired
    /// trial asks for a purchase, and an expired activation alone asks for a renewal.
    /// </summary>
    public string UpgradeCardTitle =>
        _accountService.IsSeatLimitExceeded        ? "License Seats In Use" :
        _accountService.IsExpiredActivation && _accountService.IsTrialExpired ? "Purchase a License" :
        _accountService.IsExpiredActivation                ? "Renew Your License" :
        _licenseCard.IsLicenseExpiringSoon                 ? "Renew Your License" :
        "Upgrade Your Account";

    /// <summary>
    /// For a license expiring soon, 0 remaining days gives the "expires today" text and 3 gives
    /// "expires in 3 day(s)". The seat-limit case prefers the service's own error message.
    /// </summary>
    public string UpgradeCardDescription =>
        _accountService.IsSeatLimitExceeded
            ? _accountService.LicenseErrorMessage ?? "All license seats are currently in use. Sign in to your Visual account to manage active sessions."
            : _accountService.IsExpiredActivation && _accountService.IsTrialExpired
                ? "Your trial has expired. Purchase a full cloud license to continue using Visual Lighting."
                : _accountService.IsExpiredActivation
                    ? "Your license has expired. Renew your subscription to restore full access and continue your lighting designs."
                    : _licenseCard.IsLicenseExpiringSoon
                        ? (_accountService.LicenseDaysRemaining != 0
                            ? $"Your license expires in {_accountService.LicenseDaysRemaining} day(s). Renew your subscription to keep full access to Visual Lighting."
                            : "Your license expires today. Renew your subscription to keep full access to Visual Lighting.")
                        : "Transition to a full cloud license to lock in introductory pricing, complete feature access, and dedicated technical support.";

    [ObservableProperty] private double _feedbackRating;
    /// <summary>
    /// The toolkit generates IsShowingLoggedInMessage with change notification.
    /// StartLoggedInAnimation sets it and CancelLoggedInAnimation clears it.
    /// </summary>
    [ObservableProperty] private bool _isShowingLoggedInMessage;

    /// <summary>
    /// Set only by the LogIn command and consumed by the IsSignedIn handler. Sign-ins the service
    /// reports without that command running therefore never show the logged-in message.
    /// </summary>
    private bool _signingInActive;

    private void StartLoggedInAnimation()
    {
        IsShowingLoggedInMessage = true;
    }

    public void CancelLoggedInAnimation()
    {
        IsShowingLoggedInMessage = false;
    }

    public AccountViewModel(AccountService accountService, IAppearanceService appearanceService, LicenseCardViewModel licenseCard)
    {
        _accountService = accountService;
        _appearanceService = appearanceService;
        _licenseCard = licenseCard;
        // Without this subscription, none of the computed properties would notify bindings when
        // the service's state changes.
        _accountService.PropertyChanged += OnAccountServicePropertyChanged;
    }

    /// <summary>
    /// Each case lists every property of this class that reads the named service property. A new
    /// derived property must be added under each service property it depends on, or its bindings go
    /// stale.
    /// </summary>
    private void OnAccountServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AccountService.IsSignedIn):
                OnPropertyChanged(nameof(IsSignedIn));
                OnPropertyChanged(nameof(ShowSignInCard));
                OnPropertyChanged(nameof(ShowLicenseAccountCard));
                OnPropertyChanged(nameof(ShowPurchaseLink));
                OnPropertyChanged(nameof(ShowDaysRemaining));
                OnPropertyChanged(nameof(ShowStatusBadge));
                // Both commands' enabled states depend on sign-in state, so the bound buttons are
                // told to re-query CanExecute.
                LogInCommand.NotifyCanExecuteChanged();
                LogOutCommand.NotifyCanExecuteChanged();
                // The flag is cleared only by an error-free sign-in, so after a failed attempt it
                // stays set until a later sign-in succeeds. An expired activation clears the flag
                // but suppresses the message.
                if (_accountService.IsSignedIn && !_accountService.HasAuthError && _signingInActive)
                {
                    _signingInActive = false;
                    if (!_accountService.IsExpiredActivation)
                        StartLoggedInAnimation();
                }
                break;
            case nameof(AccountService.IsLoggingIn):
                OnPropertyChanged(nameof(IsLoggingIn));
                OnPropertyChanged(nameof(SignInDescription));
                LogInCommand.NotifyCanExecuteChanged();
                break;
            // Affects only the description text and the log-in command's enabled state.
            case nameof(AccountService.IsCheckingCachedSignIn):
                OnPropertyChanged(nameof(SignInDescription));
                LogInCommand.NotifyCanExecuteChanged();
                break;
            case nameof(AccountService.IsBridgeActive):
                OnPropertyChanged(nameof(IsBridgeActive));
                LogInCommand.NotifyCanExecuteChanged();
                break;
            // IsSignedIn and ShowSignInCard read HasAuthError, so they are raised here too, and
            // LogOutCommand re-checks its CanExecute, which is bound to IsSignedIn.
            case nameof(AccountService.HasAuthError):
                OnPropertyChanged(nameof(HasAuthError));
                OnPropertyChanged(nameof(AuthErrorMessage));
                OnPropertyChanged(nameof(ShowAuthErrorBar));
                OnPropertyChanged(nameof(SignInTitle));
                OnPropertyChanged(nameof(IsSignedIn));
                OnPropertyChanged(nameof(ShowSignInCard));
                OnPropertyChanged(nameof(ShowDaysRemaining));
                LogOutCommand.NotifyCanExecuteChanged();
                break;
            // A new license object can change nearly every license-derived value, so almost the
            // whole license surface is raised.
            case nameof(AccountService.LicenseInfo):
                OnPropertyChanged(nameof(LicenseName));
                OnPropertyChanged(nameof(HasLicenseName));
                OnPropertyChanged(nameof(HasLicenseInfo));
                OnPropertyChanged(nameof(ShowLicenseAccountCard));
                OnPropertyChanged(nameof(ShowSignInCard));
                OnPropertyChanged(nameof(SignedInAsText));
                OnPropertyChanged(nameof(LicenseDaysRemainingText));
                OnPropertyChanged(nameof(ShowDaysRemaining));
                OnPropertyChanged(nameof(LicenseStatusBadge));
                OnPropertyChanged(nameof(ShowStatusBadge));
                OnPropertyChanged(nameof(LogOutDescription));
                OnPropertyChanged(nameof(ShowPurchaseLink));
                OnPropertyChanged(nameof(UpgradeCardTitle));
                OnPropertyChanged(nameof(UpgradeCardDescription));
                OnPropertyChanged(nameof(LicenseDaysLeftText));
                break;
            case nameof(AccountService.LicenseDaysRemaining):
                OnPropertyChanged(nameof(LicenseDaysLeftText));
                OnPropertyChanged(nameof(LicenseDaysRemainingText));
                OnPropertyChanged(nameof(ShowDaysRemaining));
                OnPropertyChanged(nameof(LogOutDescription));
                OnPropertyChanged(nameof(ShowPurchaseLink));
                OnPropertyChanged(nameof(UpgradeCardTitle));
                OnPropertyChanged(nameof(UpgradeCardDescription));
                break;
            case nameof(AccountService.LicenseErrorMessage):
                OnPropertyChanged(nameof(LicenseDaysRemainingText));
                OnPropertyChanged(nameof(ShowDaysRemaining));
                OnPropertyChanged(nameof(UpgradeCardDescription));
                break;
            // The four flags share one branch because the badge, title, description and visibility
            // properties each combine several of them.
            case nameof(AccountService.IsTrialExpired):
            case nameof(AccountService.IsExpiredActivation):
            case nameof(AccountService.IsSeatLimitExceeded):
            case nameof(AccountService.IsLicenseExpired):
                OnPropertyChanged(nameof(IsTrialExpired));
                OnPropertyChanged(nameof(IsLicenseExpired));
                OnPropertyChanged(nameof(IsSeatLimitExceeded));
                OnPropertyChanged(nameof(ShowAuthErrorBar));
                OnPropertyChanged(nameof(ShowLicenseAccountCard));
                OnPropertyChanged(nameof(ShowSignInCard));
                OnPropertyChanged(nameof(LicenseStatusBadge));
                OnPropertyChanged(nameof(ShowStatusBadge));
                OnPropertyChanged(nameof(ShowPurchaseLink));
                OnPropertyChanged(nameof(LicenseDaysRemainingText));
                OnPropertyChanged(nameof(ShowDaysRemaining));
                OnPropertyChanged(nameof(UpgradeCardTitle));
                OnPropertyChanged(nameof(UpgradeCardDescription));
                break;
        }
    }

    /// <summary>
    /// Entering the page re-reads the auth state so the cards reflect any change made while the
    /// page was away.
    /// </summary>
    public void OnNavigatedTo()
    {
        _accountService.RefreshAuthState();
    }

    /// <summary>
    /// Leaving the page abandons any sign-in still in progress, the same as CancelLogin.
    /// </summary>
    public void OnNavigatedFrom()
    {
        _accountService.CancelLogin();
    }

    public Task RefreshSignedInStateAsync()
    {
        return _accountService.RefreshSignedInStateAsync();
    }

    public Task RefreshLicenseForProtectedLaunchAsync()
    {
        return _accountService.RefreshLicenseForProtectedLaunchAsync();
    }

    public void CancelLogin()
    {
        _accountService.CancelLogin();
    }

    public void EnsureSignedOut()
    {
        _accountService.EnsureSignedOut();
    }

    /// <summary>
    /// The flag is set before LogInAsync starts, so an IsSignedIn change raised during the login
    /// already sees it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLogIn))]
    private Task LogIn()
    {
        _signingInActive = true;
        return _accountService.LogInAsync();
    }

    private bool CanLogIn() => _accountService.CanLogIn;

    /// <summary>
    /// CanExecute names the IsSignedIn property, so sign-out is disabled while an auth error is
    /// present.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSignedIn))]
    private void LogOut()
    {
        _accountService.LogOut();
    }

    public string PageTitle => "Visual® Account";

    public string SignInTitle => HasAuthError ? "Retry sign in" : "Sign in or Create an account";

    public string SignInDescription => _accountService.SignInDescription;

    public string LogOutTitle => "Signed in";

    public string LogOutDescription
    {
        get
        {
            // With no license info the beta label is returned, and a seat-limit problem is checked
            // before status. For a trial, 3 days gives "Trial License (3 day(s) remaining)" and 0
            // gives "Trial License (Last Day)". An unrecognised status gets the generic cloud
            // label.
            var lic = _accountService.LicenseInfo;
            if (lic == null) return "Cloud License (Beta)";
            var daysLabel = LicenseDaysRemainingText;
            if (_accountService.IsSeatLimitExceeded)
                return "License Seats In Use";
            return lic.Status switch
            {
                "trial" when !string.IsNullOrEmpty(daysLabel) => $"Trial License ({daysLabel})",
                "trial" => "Trial License",
                "full" => "Full License",
                "invalid" => "License Invalid",
                _ => "Visual® Cloud License",
            };
        }
    }

    public string LogOutButtonLabel => "Sign out";

    public string PurchaseLinkLabel => "Purchase License";

    public string PurchaseLinkUri => "https://www.product.example/links/linkRedirect.aspx?linkid=3005";

    public string VersionSectionTitle => "Updates";

    public string LearnSectionTitle => "Learn & Support";

    public string SupportSectionTitle => "Support";

    public string VersionString => Turbolift.Utilities.InstallerVersion().ToString();

    public string CheckForUpdatesLabel => "Check for updates";

    public string CheckForUpdatesUri => "https://www.product.example/links/linkRedirect.aspx?linkid=3002";

    public string ReleaseNotesLabel => "Release Notes";

    public string ReleaseNotesUri => "https://www.product.example/links/linkRedirect.aspx?linkid=3002";

    public string ProjectWebsiteLabel => "Project website";

    public string ProjectWebsiteUri => "https://product.example/";

    public string ContactUsLabel => "Contact us";

    public string ContactUsUri => "mailto:support@mail.example";

    public string GiveFeedbackLabel => "Give Feedback";

    public string GiveFeedbackUri => "https://www.product.example/links/linkRedirect.aspx?linkid=3001";

    public string UserGuideLabel => "User Guide";

    public string UserGuideUri => "https://www.product.example/links/linkRedirect.aspx?linkid=3003";

    public string TrainingVideosLabel => "Training Videos";

    public string TrainingVideosUri => "https://www.product.example/links/linkRedirect.aspx?linkid=3004";

    public string AccountPageUri => "https://www.product.example/links/linkRedirect.aspx?linkid=3006";

    [RelayCommand]
    private void CheckForUpdates()
    {
        // UseShellExecute lets the operating system open the URI with its registered handler.
        // Without it, Process.Start tries to run the string as an executable and fails.
        Process.Start(new ProcessStartInfo(CheckForUpdatesUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenUserGuide()
    {
        Process.Start(new ProcessStartInfo(UserGuideUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenTrainingVideos()
    {
        Process.Start(new ProcessStartInfo(TrainingVideosUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenContactUs()
    {
        // The shell passes the mailto URI to the default mail handler.
        Process.Start(new ProcessStartInfo(ContactUsUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenGiveFeedback()
    {
        Process.Start(new ProcessStartInfo(GiveFeedbackUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenAccountPage()
    {
        Process.Start(new ProcessStartInfo(AccountPageUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void ViewPlansPurchase()
    {
        // The service is told first, then the target is chosen. A seat-limit problem opens the
        // account page, where sessions can be managed, and any other case opens the purchase page.
        _accountService.NotifyPurchaseInitiated();
        var uri = _accountService.IsSeatLimitExceeded ? AccountPageUri : PurchaseLinkUri;
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }

    public Task OnHostActivatedAsync()
    {
        // Delegates to the service's post-purchase refresh each time the host reports activation,
        // so a license bought through ViewPlansPurchase can be picked up.
        return _accountService.RefreshLicenseAfterPurchaseAsync();
    }

    [RelayCommand]
    private void CycleAccentColor()
    {
        // Moves to the accent after the current one, then has the license card rebuild its brushes
        // so it reflects the new accent.
        _appearanceService.ApplyAccentColor(AccentColors.Next(_appearanceService.CurrentAccentColor));
        _licenseCard.RefreshBrushes();
    }
}
