/*
 * Holds the account service's dependencies, its login and refresh flags, its cancellation sources
 * and the last sign-in failure, and passes licence facts through from License. The facts are
 * computed properties with no backing field, so nothing announces them on its own.
 * RaiseLicenseFacts raises each of them by name, and bindings see a new licence only after it
 * runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Services.Interfaces;
using VisualRevitAddin.Core.Visual.Licensing.LicensingModels;
using Warp.BridgeCore.Models;

namespace UI.VisualLighting.Services;

/// <summary>
/// The account service's state fields and the licence facts it passes on from the licence state.
/// </summary>
public sealed partial class AccountService
{
    private const int LoginBridgePhaseIdle = 0;
    private const int LoginBridgePhaseCancellable = 1;
    private const int LoginBridgePhaseClosing = 2;

    private readonly BridgeManagerService _bridgeService;
    private readonly IAppearanceService _appearanceService;
    private readonly ILogger<AccountService> _logger;
    private readonly LicensingService _licenseService;

    private int _purchaseRefreshPending;
    private int _authStateVersion;
    private int _automaticLicenseBootstrapCompleted;
    private int _loginBridgePhase;
    private bool _isWindowClosing;
    private CancellationTokenSource? _sessionCts;
    private CancellationTokenSource? _transientBridgeCts;
    private TaskCompletionSource<bool>? _transientBridgeCompletion;

    /// <summary>Replaces the bridge refresh (tests and diagnostics); null uses the bridge.</summary>
    internal Func<Task<bool>>? RefreshLicenseAsyncOverride { get; set; }

    /// <summary>The structured failure behind the last sign-in error, when there is one.</summary>
    private WorkflowFailure? _authWorkflowFailure;

    /// <summary>
    /// Setting this through the toolkit's SetProperty raises PropertyChanged for
    /// AuthWorkflowFailure, and only when the value changes. Assigning _authWorkflowFailure
    /// directly would leave bound views on the old failure.
    /// </summary>
    internal WorkflowFailure? AuthWorkflowFailure
    {
        get => _authWorkflowFailure;
        set => SetProperty(ref _authWorkflowFailure, value);
    }

    /// <summary>
    /// Each fact reads License on every access and keeps no copy, so it always matches the current
    /// licence state. On its own it raises no change notification.
    /// </summary>
    public ActivationResponse? LicenseInfo => License.Info;
    public bool IsExpiredActivation => License.IsExpiredActivation;
    public bool IsTrialExpired => License.IsTrialExpired;
    public bool IsLicenseExpired => License.IsLicenseExpired;
    public bool IsSeatLimitExceeded => License.IsSeatLimitExceeded;
    public bool IsActiveTrial => License.IsActiveTrial;
    public bool IsOffline => License.IsOffline;
    public int? LicenseDaysRemaining => License.LicenseDaysRemaining;
    public int? OfflineGraceDaysRemaining => License.OfflineGraceDaysRemaining;
    public string? LicenseErrorMessage => License.ErrorMessage;

    /// <summary>
    /// Refreshing the signed-in state is the same call as activating and refreshing the licence; no
    /// extra step runs here.
    /// </summary>
    public Task RefreshSignedInStateAsync() => ActivateAndRefreshLicenseAsync();

    /// <summary>Raised with License: every fact above reads the licence state.</summary>
    private void RaiseLicenseFacts()
    {
        // Every pass-through fact above must be raised here: one left out would keep showing its
        // old value in bindings after License changes.
        OnPropertyChanged(nameof(LicenseInfo));
        OnPropertyChanged(nameof(IsExpiredActivation));
        OnPropertyChanged(nameof(IsTrialExpired));
        OnPropertyChanged(nameof(IsLicenseExpired));
        OnPropertyChanged(nameof(IsSeatLimitExceeded));
        OnPropertyChanged(nameof(IsActiveTrial));
        OnPropertyChanged(nameof(IsOffline));
        OnPropertyChanged(nameof(LicenseDaysRemaining));
        OnPropertyChanged(nameof(OfflineGraceDaysRemaining));
        OnPropertyChanged(nameof(LicenseErrorMessage));
    }
}
