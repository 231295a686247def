using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Dialogs;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Common.Notices;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Account.ViewModels;

public sealed partial class AccountViewModel : ObservableObject
{
    /// <summary>
    /// Reassigning State raises change notifications for IsLoggingIn and IsSignedIn too, since both
    /// read through it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoggingIn))]
    [NotifyPropertyChangedFor(nameof(IsSignedIn))]
    private AccountPageState state;

    [ObservableProperty]
    private bool isShowingLoggedInMessage;

    public bool IsLoggingIn => State.IsLoggingIn;

    public bool IsSignedIn => State.IsSignedIn;

    private void StartLoggedInAnimation()
    {
        IsShowingLoggedInMessage = true;
    }

    public void CancelLoggedInAnimation()
    {
        IsShowingLoggedInMessage = false;
    }

    public AccountViewModel(
        AccountService accountService,
        IAppearanceService appearanceService,
        LicenseCardViewModel licenseCard,
        IContentDialogService dialogService)
    {
        _accountService    = accountService;
        _appearanceService = appearanceService;
        _dialogService     = dialogService;
        LicenseCard        = licenseCard;
        // The backing field is set directly here, so no change notification is raised during
        // construction.
        state              = CreateState();
        // Subscribed for the view model's lifetime; there is no matching unsubscribe.
        _accountService.PropertyChanged += OnAccountServicePropertyChanged;
    }

    private void OnAccountServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every AccountService property change rebuilds the whole page state, so any derived flag
        // in CreateState stays consistent with the service; LogIn availability is re-queried for
        // the same reason.
        State = CreateState();
        LogInCommand.NotifyCanExecuteChanged();

        // Only a login started from this page plays the "signed in" message; the flag is cleared
        // on the first signed-in IsSignedIn change so later refreshes or a sign-in from elsewhere
        // never replay it.
        if (e.PropertyName == nameof(AccountService.IsSignedIn) && State.IsSignedIn && _signingInActive)
        {
            _signingInActive = false;
            // Do not show "You're signed in" when a trial is expired — the expired-license
            // notice on this account card is more relevant.
            if (!_accountService.License.IsExpiredActivation)
                StartLoggedInAnimation();
        }
    }

    private AccountPageState CreateState()
    {
        LicenseState license = _accountService.License;
        // An auth error overrides the service's signed-in flag, so the page shows the sign-in
        // failure rather than a signed-in account.
        bool isSignedIn = _accountService.IsSignedIn && !_accountService.HasAuthError;
        // An expired activation counts as license info even when Info is null, so the license card
        // still shows and the sign-in card stays hidden.
        bool hasLicenseInfo = license.Info != null || license.IsExpiredActivation;
        // With an expired activation, an auth error counts as "already running" only when the
        // workflow failure says so; otherwise any auth error is treated that way.
        bool signInFailedBecauseVisualIsRunning =
            _accountService.HasAuthError &&
            (!license.IsExpiredActivation ||
             _accountService.AuthWorkflowFailure?.IsVisualAlreadyRunning == true);

        return new AccountPageState
        {
            IsLoggingIn = _accountService.IsLoggingIn,
            AuthNotice = AccountNotices.SignInFailed(
                NoticeSurface.AccountPage,
                signInFailedBecauseVisualIsRunning,
                _accountService.AuthErrorMessage,
                _accountService.AuthWorkflowFailure,
                WorkflowFailureActions.For(
                    _accountService.AuthWorkflowFailure,
                    EndOtherVisualSessionCommand,
                    RetryBlockedAccountActionCommand)),
            LicenseNotice = AccountNotices.LicenseUnavailable(
                NoticeSurface.AccountPage,
                _accountService.HasLicenseError),

            IsSignedIn              = isSignedIn,
            ShowLicenseAccountCard  = hasLicenseInfo,
            ShowSignInCard          = !isSignedIn && !hasLicenseInfo,
            ShowPurchaseLink        = hasLicenseInfo &&
                                      (license.IsTrial || license.IsExpiredActivation ||
                                       LicenseCard.IsLicenseExpiringSoon),

            SignInTitle             = "Sign in or Create an account",
            SignInDescription       = _accountService.SignInDescription
        };
    }

    // Re-check auth booleans on every visit.
    public void OnNavigatedTo() => _accountService.RefreshAuthState();

    /// <summary>
    /// Leaving the page cancels any login in progress.
    /// </summary>
    public void OnNavigatedFrom() => _accountService.CancelLogin();

    public void OnWindowOpened() => _accountService.OnWindowOpened();

    public Task PrepareForWindowCloseAsync() => _accountService.PrepareForWindowCloseAsync();

    public Task RefreshLicenseForProtectedLaunchAsync() => _accountService.RefreshLicenseForProtectedLaunchAsync();

    public void CancelLogin() => _accountService.CancelLogin();

    public void EnsureSignedOut() => _accountService.EnsureSignedOut();

    [RelayCommand(CanExecute = nameof(CanLogIn))]
    private Task LogIn()
    {
        // Set before the login starts so the IsSignedIn change raised during it is recognised as
        // coming from this page.
        _signingInActive = true;
        return _accountService.LogInAsync();
    }

    private bool CanLogIn() => _accountService.CanLogIn;

    [RelayCommand]
    private void DismissAuthNotice() => _accountService.DismissAuthError();

    [RelayCommand]
    private async Task RetryBlockedAccountAction()
    {
        // A signed-in user only needs the license refreshed; otherwise the blocked action is
        // retried as a fresh login.
        if (_accountService.IsSignedIn)
            await _accountService.RefreshLicenseRequestedByUserAsync();
        else
            await LogIn();
    }

    [RelayCommand]
    private async Task EndOtherVisualSession()
    {
        ContentDialogResult result = await _dialogService.ShowAsync(VisualLightingDialogs.EndOtherSession(), CancellationToken.None);
        // Any result other than the primary button, including closing the dialog, leaves the other
        // session running.
        if (result != ContentDialogResult.Primary)
            return;

        // The blocked action is retried only when the other session was actually closed.
        if (await _accountService.ForceCloseVisualLightingAsync())
            await RetryBlockedAccountAction();
    }

    // ── Build Info section ────────────────────────────────────────────────────

    public string PageTitle                => "Visual\u00ae Account";
    public string VersionSectionTitle      => "Updates";
    public string VersionString            => Turbolift.Utilities.InstallerVersion().ToString();
    public string CheckForUpdatesLabel     => "Check for updates";
    public string CheckForUpdatesUri       => "https://www.product.example/links/linkRedirect.aspx?linkid=3002";
    public string ReleaseNotesLabel        => "Release Notes";
    public string ReleaseNotesUri          => "https://www.product.example/links/linkRedirect.aspx?linkid=3002";
    public string ContactUsLabel           => "Contact us";
    public string ContactUsUri             => "mailto:support@product.example";
    public string GiveFeedbackLabel        => "Give Feedback";
    public string GiveFeedbackUri          => "https://www.product.example/links/linkRedirect.aspx?linkid=3001";
    public string UserGuideLabel           => "User Guide";
    public string UserGuideUri             => "https://www.product.example/links/linkRedirect.aspx?linkid=3003";
    public string TrainingVideosLabel      => "Training Videos";
    public string TrainingVideosUri        => "https://www.product.example/links/linkRedirect.aspx?linkid=3004";

    [RelayCommand]
    private void CheckForUpdates() =>
        Process.Start(new ProcessStartInfo(CheckForUpdatesUri) { UseShellExecute = true });

    [RelayCommand]
    private void OpenUserGuide() =>
        Process.Start(new ProcessStartInfo(UserGuideUri) { UseShellExecute = true });

    [RelayCommand]
    private void OpenTrainingVideos() =>
        Process.Start(new ProcessStartInfo(TrainingVideosUri) { UseShellExecute = true });

    [RelayCommand]
    private void OpenContactUs() =>
        Process.Start(new ProcessStartInfo(ContactUsUri) { UseShellExecute = true });

    [RelayCommand]
    private void OpenGiveFeedback() =>
        Process.Start(new ProcessStartInfo(GiveFeedbackUri) { UseShellExecute = true });

    [RelayCommand]
    private void ViewPlansPurchase()
    {
        // Recorded before the browser opens, so the host activation that follows can refresh the
        // license for the purchase.
        _accountService.NotifyPurchaseInitiated();
        Process.Start(new ProcessStartInfo(LicenseCard.OfferUri) { UseShellExecute = true });
    }

    public Task OnHostActivatedAsync() => _accountService.RefreshLicenseAfterPurchaseAsync();

    [RelayCommand]
    private void CycleAccentColor()
    {
        _appearanceService.ApplyAccentColor(AccentColors.Next(_appearanceService.CurrentAccentColor));
        // The license card brushes depend on the accent colour and are rebuilt after it changes.
        LicenseCard.RefreshBrushes();
    }
}
