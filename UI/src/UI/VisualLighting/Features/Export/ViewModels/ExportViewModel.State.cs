using System;
using System.Collections.Generic;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// State the partial files read and no file declared: the session's view ids, the settings-load
/// guards, the last failure, and the timings of the initializing fallbacks and designer watchdog.
/// </summary>
public sealed partial class ExportViewModel
{
    // View ids of the session; -1 means "no such view" everywhere they are read.
    /// <summary>The plugin's working (reference) view.</summary>
    private long _workingViewId = -1;
    /// <summary>The user's Revit view the working view was made from.</summary>
    private long _sourceViewId = -1;
    /// <summary>A working view kept because it holds a saved analysis.</summary>
    private long _savedAnalysisViewId = -1;
    /// <summary>The view to go back to once the session ends.</summary>
    private long _returnToViewId = -1;
    /// <summary>The active view when the launch started.</summary>
    private long _preLaunchViewId = -1;
    /// <summary>The Visual® Lighting view the export reads (when it differs from the working view).</summary>
    private long _activeVisualViewId = -1;

    /// <summary>The working view the page's settings apply to.</summary>
    public long ActiveWorkingViewId => _workingViewId;

    private void SetActiveVisualViewId(long viewId) => _activeVisualViewId = viewId;

    /// <summary>The last failure, shown in the support e-mail.</summary>
    private Exception? _lastException;

    /// <summary>1 while an export-settings load runs (Interlocked), so a second request folds into a reload.</summary>
    private int _loadSettingsInFlight;
    private bool _pendingSettingsReload;

    private CancellationTokenSource? _initCts;
    private IDisposable? _versionGateSubscription;

    /// <summary>The Visual® Lighting views found in the project by the last scan.</summary>
    private HashSet<long> _knownVisualLightingViewIds = new();

    /// <summary>The document version when the working view was adopted; later phase checks compare against it.</summary>
    private long _lastPreviousPhaseVersion;

    /// <summary>The error or status detail shown with the failure and auth states.</summary>
    private string? AuthMessage { get; set; }

    /// <summary>The Revit project exported for the designer in this session.</summary>
    private WarpRevitDocument? WarpDocument { get; set; }

    /// <summary>The initializing card's fallbacks wait as long as the stall watchdog's two stages.</summary>
    private static TimeSpan InitializingManualFallbackDelay => StallManualEscapeDelay;
    private static TimeSpan InitializingAutoFallbackDelay => StallAutoEscapeDelay;

    /// <summary>A designer pipe drop shorter than this is not judged.</summary>
    private static readonly TimeSpan DesignerDisconnectGracePeriod = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WaitingForDesignerWatchdogLimit = TimeSpan.FromMinutes(10);

    private const string SettingsLoadFailureMessage =
        "Your export settings could not be loaded. The last saved settings are used.";

    /// <summary>The stall the watchdog is armed for.</summary>
    private StallKind CurrentStall => _armedStall;

    /// <summary>Whether the export follows the project's phasing (the document session's effective choice).</summary>
    public bool UsePhasing => _documentSessionService.EffectiveUsePhasing;

    /// <summary>Demolished elements are left out of the export unless the user marks them.</summary>
    public bool HideDemolishedForExport => !MarkDemolished;

    // Licence facts of the account, read by the cards and raised when the account's licence changes.
    public bool IsTrialLicense => _accountService.IsActiveTrial;
    public bool IsTrialExpired => _accountService.IsTrialExpired;
    public bool IsSeatLimitExceeded => _accountService.IsSeatLimitExceeded;
    public bool IsExpiredLicense =>
        _accountService.IsExpiredActivation || _accountService.IsLicenseExpired || _accountService.IsTrialExpired;
    public bool IsLicenseErrorGate => _accountService.HasLicenseError;
    public bool ShowLicenseErrorBar => IsLicenseErrorGate && !RequiresWelcomeGate;

    /// <summary>The info bar that tells the user the saved preferences could not be used.</summary>
    [ObservableProperty]
    private string? _preferenceRegressionMessage;

    [ObservableProperty]
    private bool _isPreferenceRegressionError;

    private void ShowPreferenceRegressionInfoBar(string message, bool isError)
    {
        PreferenceRegressionMessage = message;
        IsPreferenceRegressionError = isError;
    }
}
