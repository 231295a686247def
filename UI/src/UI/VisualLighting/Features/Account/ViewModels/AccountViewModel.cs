/*
 * Keeps an account page in sync with an account service. Every property change on the service
 * rebuilds a single page-state snapshot and re-evaluates whether the log-in command can run. The
 * page commands forward to the service. A blocked action is retried by refreshing the license when
 * signed in, or by logging in otherwise. Ending another session asks for confirmation before it
 * does anything.
 */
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
    /// Replacing the whole snapshot also raises change notifications for IsLoggingIn and
    /// IsSignedIn, so bindings to those derived values refresh with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoggingIn))]
    [NotifyPropertyChangedFor(nameof(IsSignedIn))]
    private AccountPageState state;

    private readonly IContentDialogService _dialogService;

    /// <summary>
    /// The page state and the already-running actions need the dialog service; the other
    /// members come from the three-argument constructor.
    /// </summary>
    public AccountViewModel(
        AccountService accountService,
        IAppearanceService appearanceService,
        LicenseCardViewModel licenseCard,
        IContentDialogService dialogService)
        : this(accountService, appearanceService, licenseCard)
    {
        // The chained constructor has already run, so the account service and LicenseCard are set
        // before CreateState reads them.
        _dialogService     = dialogService;
        state              = CreateState();
        // The service is subscribed only after the first snapshot exists; from then on the handler
        // replaces it.
        _accountService.PropertyChanged += OnAccountServiceStateChanged;
    }

    /// <summary>
    /// Any service property change rebuilds the full state, no matter which property changed.
    /// </summary>
    private void OnAccountServiceStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        State = CreateState();
        LogInCommand.NotifyCanExecuteChanged();

        // The animation is considered only when IsSignedIn changes during a sign-in started here.
        // The flag is cleared first, so later changes cannot replay it.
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
        // An auth error overrides the service's signed-in flag. For example, IsSignedIn true with
        // HasAuthError true is shown as signed out.
        bool isSignedIn = _accountService.IsSignedIn && !_accountService.HasAuthError;
        bool hasLicenseInfo = license.Info != null || license.IsExpiredActivation;
        // With HasAuthError true, IsExpiredActivation true and no failure, this is false. It
        // becomes true once the failure reports IsVisualAlreadyRunning.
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

    public void OnWindowOpened() => _accountService.OnWindowOpened();

    public Task PrepareForWindowCloseAsync() => _accountService.PrepareForWindowCloseAsync();

    [RelayCommand]
    private void DismissAuthNotice() => _accountService.DismissAuthError();

    [RelayCommand]
    private async Task RetryBlockedAccountAction()
    {
        // The retry path depends on the current sign-in status, not on which action failed.
        if (_accountService.IsSignedIn)
            await _accountService.RefreshLicenseRequestedByUserAsync();
        else
            await LogIn();
    }

    [RelayCommand]
    private async Task EndOtherVisualSession()
    {
        ContentDialogResult result = await _dialogService.ShowAsync(VisualLightingDialogs.EndOtherSession(), CancellationToken.None);
        // Any result other than the primary button, such as closing the dialog, cancels.
        if (result != ContentDialogResult.Primary)
            return;

        // The blocked action is retried only when the force-close reports success.
        if (await _accountService.ForceCloseVisualLightingAsync())
            await RetryBlockedAccountAction();
    }
}
