/*
 * Computes the main window's navigation, gating and title-bar state from an appearance service, an
 * account service and optional export-shell facts. The constructor seeds the stored flags and
 * subscribes to both services. Later changes arrive through PropertyChanged handlers, which
 * recompute the gate flags in RefreshShellGates or re-raise notifications for the derived
 * properties. Most public values here are computed on each read and store nothing, so a binding
 * sees a new value only when the matching PropertyChanged name is raised.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace UI.VisualLighting.Shell;

public sealed partial class MainWindowViewModel : ObservableObject
{
    #region Private Fields

    private readonly IAppearanceService _appearanceService;

    private readonly AccountService _accountService;

    private readonly LicenseCardViewModel _licenseCard;

    private readonly IExportShellFacts? _exportShellFacts;

    [ObservableProperty]
    private string _title = "Bridge Manager";

    [ObservableProperty]
    private bool _isNavigationPaneOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFooterToolSeparator))]
    [NotifyPropertyChangedFor(nameof(ShowBridgeManagerNav))]
    private bool _showBridgeManager;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFooterToolSeparator))]
    [NotifyPropertyChangedFor(nameof(ShowLogNav))]
    private bool _showLog;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSecondSeparator))]
    [NotifyPropertyChangedFor(nameof(ShowProjectNav))]
    private bool _showProjectPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAccountNav))]
    private bool _showAccount;

    /// <summary>
    /// Besides the badges, a change here also re-raises the three accent brush properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTitleBarTrialBubble))]
    [NotifyPropertyChangedFor(nameof(ShowTitleBarFullLicenseBadge))]
    [NotifyPropertyChangedFor(nameof(ShowTitleBarOfflineBadge))]
    [NotifyPropertyChangedFor(nameof(ShowTitleBarExpiredBubble))]
    [NotifyPropertyChangedFor(nameof(ShowTitleBarBadge))]
    [NotifyPropertyChangedFor(nameof(AccentBrush))]
    [NotifyPropertyChangedFor(nameof(AccentBadgeBrush))]
    [NotifyPropertyChangedFor(nameof(AccentTextBrush))]
    private bool _isAccountPageActive;

    /// <summary>
    /// Backing field for IsExportSignInCardVisible; it is written only through that property's
    /// private setter.
    /// </summary>
    private bool _isExportSignInCardVisible;

    /// <summary>
    /// The toolkit calls this after IsExportPageActive changes, so the sign-in card flag, which
    /// requires the export page to be active, is recomputed at once.
    /// </summary>
    partial void OnIsExportPageActiveChanged(bool value) => RefreshShellGates();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTitleBarExpiredBubble))]
    [NotifyPropertyChangedFor(nameof(ShowTitleBarBadge))]
    private bool _isExportPageActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSpecialHeader))]
    [NotifyPropertyChangedFor(nameof(ShowStandardHeader))]
    [NotifyPropertyChangedFor(nameof(ShowHeader))]
    private object? _headerContent;

    [ObservableProperty]
    private object? _headerActions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHeaderTitleOverride))]
    [NotifyPropertyChangedFor(nameof(HasHeaderBreadcrumb))]
    private string? _headerTitle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHeaderMenu))]
    [NotifyPropertyChangedFor(nameof(HasHeaderBreadcrumb))]
    private object? _headerMenu;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHeaderSubtitle))]
    private string? _headerSubtitle;

    [ObservableProperty]
    private SymbolRegular _headerTitleIconSymbol;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHeaderTitleIcon))]
    private bool _showHeaderTitleIcon;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStandardHeader))]
    [NotifyPropertyChangedFor(nameof(ShowHeader))]
    private bool _hidePageHeader;

    private bool _isWelcomeGateActive;

    private bool _isLicenseExpiredGateActive;

    /// <summary>
    /// SetProperty returns true only when the value actually differs, so AreSignedInNavPagesEnabled
    /// is re-raised only on a real change. The same pattern applies to the license gate and
    /// nav-pages setters below.
    /// </summary>
    public bool IsWelcomeGateActive
    {
        get => _isWelcomeGateActive;
        private set
        {
            if (SetProperty(ref _isWelcomeGateActive, value))
            {
                OnPropertyChanged(nameof(AreSignedInNavPagesEnabled));
            }
        }
    }

    public bool IsLicenseExpiredGateActive
    {
        get => _isLicenseExpiredGateActive;
        private set
        {
            if (SetProperty(ref _isLicenseExpiredGateActive, value))
            {
                OnPropertyChanged(nameof(AreSignedInNavPagesEnabled));
            }
        }
    }

    /// <summary>
    /// Three title-bar badges hide while this card is visible, so a change re-raises every badge
    /// property.
    /// </summary>
    public bool IsExportSignInCardVisible
    {
        get => _isExportSignInCardVisible;
        private set
        {
            if (SetProperty(ref _isExportSignInCardVisible, value))
            {
                RaiseAllBadgeProperties();
            }
        }
    }

    public bool ShowBridgeManagerNav => ShowBridgeManager;

    public bool ShowLogNav => ShowLog;

    public bool ShowProjectNav => ShowProjectPage;

    public bool ShowGuidedExportNav { get; } = true;

    public bool ShowAccountNav => ShowAccount;

    public bool ShowSettingsNav { get; } = true;

    /// <summary>
    /// A signed-in account that also reports an auth error counts as signed out here.
    /// </summary>
    private bool IsSignedIn => _accountService.IsSignedIn && !_accountService.HasAuthError;

    public bool IsTrial => _accountService.IsActiveTrial;

    /// <summary>
    /// These three badges hide on the account page and while the export sign-in card shows. Being
    /// offline suppresses the trial and expiring-license badges, so an offline trial user sees only
    /// the offline badge.
    /// </summary>
    public bool ShowTitleBarTrialBubble => IsTrial && !_accountService.IsOffline && !IsAccountPageActive && !IsExportSignInCardVisible;
    public bool ShowTitleBarFullLicenseBadge => _licenseCard.IsLicenseExpiringSoon && !_accountService.IsOffline && !IsAccountPageActive && !IsExportSignInCardVisible;
    public bool ShowTitleBarOfflineBadge => _accountService.IsOffline && !IsAccountPageActive && !IsExportSignInCardVisible;

    /// <summary>
    /// Unlike the three badges above, this one ignores the offline state and the sign-in card, and
    /// hides on the export page instead.
    /// </summary>
    public bool ShowTitleBarExpiredBubble => _accountService.IsLicenseBlocked && !IsAccountPageActive && !IsExportPageActive;
    public bool ShowTitleBarBadge => ShowTitleBarTrialBubble || ShowTitleBarFullLicenseBadge || ShowTitleBarOfflineBadge || ShowTitleBarExpiredBubble;

    /// <summary>
    /// Checks run in a fixed priority order. For example, when the seat limit is exceeded and the
    /// trial has also expired, the text is "No Seats Available".
    /// </summary>
    public string ExpiredBubbleText => _accountService.HasLicenseError
        ? "License Error"
        : _accountService.IsSeatLimitExceeded
            ? "No Seats Available"
            : _accountService.IsTrialExpired
                ? "Trial Expired"
                : "License Expired";

    /// <summary>
    /// Zero days reads "Last Day" and a null count reads a dash, so 5 becomes "5" and 0 becomes
    /// "Last Day".
    /// </summary>
    public string LicenseDaysDisplay => _accountService.LicenseDaysRemaining is 0
        ? "Last Day"
        : _accountService.LicenseDaysRemaining?.ToString() ?? "–";

    public string OfflineDaysDisplay => _accountService.OfflineGraceDaysRemaining?.ToString() ?? "–";

    public LicenseCardViewModel LicenseCard => _licenseCard;

    /// <summary>
    /// All four conditions must hold. An active welcome or expired-license gate, or unsafe export
    /// nav pages, disables signed-in pages even for a signed-in user.
    /// </summary>
    public bool AreSignedInNavPagesEnabled => IsSignedIn && !IsWelcomeGateActive && !IsLicenseExpiredGateActive && IsNavPagesEnabled;

    public bool IsAccountNavEnabled { get; } = true;

    public bool IsSettingsNavEnabled { get; } = true;

    /// <summary>
    /// Starts as true, so nav pages count as enabled until the export facts report otherwise.
    /// </summary>
    private bool _isNavPagesEnabled = true;

    public bool IsNavPagesEnabled
    {
        get => _isNavPagesEnabled;
        private set
        {
            if (SetProperty(ref _isNavPagesEnabled, value))
            {
                OnPropertyChanged(nameof(AreSignedInNavPagesEnabled));
            }
        }
    }

    #endregion Private Fields

    public bool HasHeaderTitleIcon => ShowHeaderTitleIcon;

    /// <summary>
    /// A non-null HeaderContent replaces the standard header. ShowHeader stays true for special
    /// content even when HidePageHeader is set. For example, content present with HidePageHeader
    /// true gives ShowStandardHeader false and ShowHeader true.
    /// </summary>
    public bool ShowStandardHeader => !HidePageHeader && !HasSpecialHeader;

    public bool ShowHeader => ShowStandardHeader || HasSpecialHeader;

    public bool ShowFooterToolSeparator => ShowBridgeManagerNav || ShowLogNav;

    public bool ShowSecondSeparator => ShowProjectNav;

    public bool HasSpecialHeader => HeaderContent != null;

    public bool HasHeaderTitleOverride => !string.IsNullOrEmpty(HeaderTitle);

    public bool HasHeaderSubtitle => !string.IsNullOrEmpty(HeaderSubtitle);

    public bool HasHeaderMenu => HeaderMenu != null;

    /// <summary>
    /// The breadcrumb shows exactly when no title override is set; an empty string counts as no
    /// override.
    /// </summary>
    public bool HasHeaderBreadcrumb => !HasHeaderTitleOverride;

    public string WindowTitleText => "Visual® Lighting Plugin for Autodesk Revit";

    public string DesignWithVisualNavLabel => "Design with Visual®";

    /// <summary>
    /// A new brush is built on every read from the current accent color. AccentTextBrush also
    /// depends on whether the app theme is dark.
    /// </summary>
    public MediaSolidColorBrush AccentBrush => AccentBrushHelper.MakeSolid(AccentColors.ToColor(_appearanceService.CurrentAccentColor));
    public MediaSolidColorBrush AccentBadgeBrush => AccentBrushHelper.MakeBadgeBrush(AccentColors.ToColor(_appearanceService.CurrentAccentColor));
    public MediaSolidColorBrush AccentTextBrush => AccentBrushHelper.MakeTextBrush(
        AccentColors.ToColor(_appearanceService.CurrentAccentColor),
        ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark);

    public string SavingNavLabel => "Saving...";

    public string BridgeManagerNavLabel => "Bridge Manager";

    public string LogsNavLabel => "Logs";

    public string ProjectNavLabel => "Project";

    public string GuidedExportNavLabel => "Guided Export";

    public string AccountUpdatesNavLabel => "Account & Updates";

    public string SettingsNavLabel => "Settings";

    /// <summary>
    /// Handlers are attached before the flags are seeded. RefreshShellGates runs last, once all
    /// fields are assigned, so the gates reflect the export facts from the start.
    /// </summary>
    public MainWindowViewModel(
        IAppearanceService appearanceService,
        AccountService accountService,
        LicenseCardViewModel licenseCard,
        IExportShellFacts? exportShellFacts = null)
    {
        _appearanceService = appearanceService;
        _accountService = accountService;
        _licenseCard = licenseCard;
        _exportShellFacts = exportShellFacts;
        _accountService.PropertyChanged += OnAccountServicePropertyChanged;

        if (_exportShellFacts is not null)
        {
            _exportShellFacts.PropertyChanged += OnExportShellFactsPropertyChanged;
        }

        // A theme change re-raises only AccentTextBrush, because it is the only brush that reads
        // the theme.
        ApplicationThemeManager.Changed += (_, _) => OnPropertyChanged(nameof(AccentTextBrush));

        ShowBridgeManager = appearanceService.ShowBridgeManager;
        ShowLog = appearanceService.ShowLog;
        ShowProjectPage = appearanceService.ShowProjectPage;
        // This assigns the backing field directly, so no change notification is raised for
        // ShowAccount or ShowAccountNav.
        _showAccount = appearanceService.ShowAccount;
        IsLicenseExpiredGateActive = _accountService.IsLicenseBlocked;
        RefreshShellGates();
    }

    private void OnExportShellFactsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property may have changed, so the gates are recomputed
        // in that case too.
        if (e.PropertyName is null or
            nameof(IExportShellFacts.RequiresWelcomeGate) or
            nameof(IExportShellFacts.AreNavPagesSafe) or
            nameof(IExportShellFacts.ShowSignInAccountCard))
        {
            RefreshShellGates();
        }
    }

    /// <summary>
    /// Without export facts, the defaults are no welcome gate, enabled nav pages and no sign-in
    /// card. Each assignment goes through a setter that raises notifications only on change.
    /// </summary>
    private void RefreshShellGates()
    {
        IsWelcomeGateActive = _exportShellFacts?.RequiresWelcomeGate ?? false;
        IsNavPagesEnabled = _exportShellFacts?.AreNavPagesSafe ?? true;
        IsExportSignInCardVisible = IsExportPageActive && (_exportShellFacts?.ShowSignInAccountCard ?? false);
    }

    /// <summary>
    /// Each matched property name maps to the derived values that read it. Names not listed here
    /// are ignored.
    /// </summary>
    private void OnAccountServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AccountService.IsSignedIn) or nameof(AccountService.HasAuthError))
        {
            OnPropertyChanged(nameof(AreSignedInNavPagesEnabled));
        }

        // The trial flag and license days feed the badges and the days text, so all badge
        // properties are re-raised.
        if (e.PropertyName is nameof(AccountService.LicenseInfo) or nameof(AccountService.LicenseDaysRemaining))
        {
            RaiseAllBadgeProperties();
        }

        if (e.PropertyName == nameof(AccountService.IsOffline))
        {
            RaiseAllBadgeProperties();
        }

        // Only the offline days text reads this value, so only it is re-raised.
        if (e.PropertyName == nameof(AccountService.OfflineGraceDaysRemaining))
        {
            OnPropertyChanged(nameof(OfflineDaysDisplay));
        }

        // Any license state flag change recomputes the expired-license gate from IsLicenseBlocked,
        // then refreshes badges and the expired bubble text.
        if (e.PropertyName is nameof(AccountService.IsExpiredActivation) or
            nameof(AccountService.IsTrialExpired) or
            nameof(AccountService.IsLicenseExpired) or
            nameof(AccountService.IsSeatLimitExceeded) or
            nameof(AccountService.IsLicenseBlocked) or
            nameof(AccountService.HasLicenseError))
        {
            IsLicenseExpiredGateActive = _accountService.IsLicenseBlocked;
            RaiseAllBadgeProperties();
        }
    }

    /// <summary>
    /// Raises notifications for every badge visibility and text property without changing any
    /// state. It is called whenever an input to those computed values may have changed.
    /// </summary>
    private void RaiseAllBadgeProperties()
    {
        OnPropertyChanged(nameof(IsTrial));
        OnPropertyChanged(nameof(LicenseDaysDisplay));
        OnPropertyChanged(nameof(OfflineDaysDisplay));
        OnPropertyChanged(nameof(ShowTitleBarTrialBubble));
        OnPropertyChanged(nameof(ShowTitleBarFullLicenseBadge));
        OnPropertyChanged(nameof(ShowTitleBarOfflineBadge));
        OnPropertyChanged(nameof(ShowTitleBarExpiredBubble));
        OnPropertyChanged(nameof(ShowTitleBarBadge));
        OnPropertyChanged(nameof(ExpiredBubbleText));
    }
}
