using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;
using UI.VisualLighting.Features.Account.Interfaces;
using UI.VisualLighting.Features.Account.ViewModels;
using UI.VisualLighting.Features.Bridges.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Features.Log.Interfaces;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Shell
{
    /// <summary>
    /// ViewModel for the single-window shell (sidebar Navigation).
    /// Inherits ObservableObject for [ObservableProperty] source generation and INPC.
    /// </summary>
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        public UI.VisualLighting.Common.Licensing.LicenseCardViewModel LicenseCard => _licenseCard;

        /// <summary>Welcome gate from the export shell facts, for XAML bindings.</summary>
        public bool IsWelcomeGateActive
        {
            get => _isWelcomeGateActive;
            private set
            {
                // Only a real change re-raises AreSignedInNavPagesEnabled, because that property
                // is computed and has no setter of its own.
                if (SetProperty(ref _isWelcomeGateActive, value))
                    OnPropertyChanged(nameof(AreSignedInNavPagesEnabled));
            }
        }

        /// <summary>Hard license block reported by the account service.</summary>
        public bool IsLicenseExpiredGateActive
        {
            get => _isLicenseExpiredGateActive;
            private set
            {
                if (SetProperty(ref _isLicenseExpiredGateActive, value))
                    OnPropertyChanged(nameof(AreSignedInNavPagesEnabled));
            }
        }

        /// <summary>Sidebar Export sign-in card; only while the Export page is active.</summary>
        public bool IsExportSignInCardVisible
        {
            get => _isExportSignInCardVisible;
            private set
            {
                // The trial, full-licence and offline badges hide while this card is visible, so
                // every badge property is raised when it changes.
                if (SetProperty(ref _isExportSignInCardVisible, value))
                    RaiseAllBadgeProperties();
            }
        }
        public bool ShowBridgeManagerNav => ShowBridgeManager;
        public bool ShowLogNav => ShowLog;
        public bool ShowProjectNav => ShowProjectPage;
        public bool ShowAccountNav => ShowAccount;
        /// <summary>
        /// Settings and Account stay reachable in every gate state, so a locked-out user can still
        /// sign in or change preferences.
        /// </summary>
        public bool ShowSettingsNav => true;

        /// <summary>
        /// An auth error counts as signed out, even while the service reports a session.
        /// </summary>
        private bool IsSignedIn => _accountService.IsSignedIn && !_accountService.HasAuthError;
        public bool IsTrial => _accountService.License.IsActiveTrial;

        public bool ShowTitleBarTrialBubble =>
            IsTrial && !_accountService.License.IsOffline && !IsAccountPageActive && !IsExportSignInCardVisible;

        /// <summary>
        /// Expiring-soon comes from the licence card. It is hidden while offline, so the offline
        /// badge shows instead.
        /// </summary>
        public bool ShowTitleBarFullLicenseBadge =>
            _licenseCard.IsLicenseExpiringSoon && !_accountService.License.IsOffline &&
            !IsAccountPageActive && !IsExportSignInCardVisible;

        public bool ShowTitleBarOfflineBadge =>
            _accountService.License.IsOffline && !IsAccountPageActive && !IsExportSignInCardVisible;

        /// <summary>
        /// Unlike the other badges, this one hides on the Export page itself, not only while the
        /// sign-in card is visible. That is why IsExportPageActive notifies this property.
        /// </summary>
        public bool ShowTitleBarExpiredBubble =>
            _accountService.IsLicenseBlocked && !IsAccountPageActive && !IsExportPageActive;

        /// <summary>
        /// The title-bar badge container shows while any one of the four badges is visible.
        /// </summary>
        public bool ShowTitleBarBadge =>
            ShowTitleBarTrialBubble || ShowTitleBarFullLicenseBadge ||
            ShowTitleBarOfflineBadge || ShowTitleBarExpiredBubble;

        /// <summary>
        /// All four must hold. For example, if the user is signed in and the welcome gate is off
        /// but the licence is blocked, the pages stay disabled.
        /// </summary>
        public bool AreSignedInNavPagesEnabled =>
            IsSignedIn && !IsWelcomeGateActive && !IsLicenseExpiredGateActive && IsNavPagesEnabled;

        public bool IsAccountNavEnabled => true;
        public bool IsSettingsNavEnabled => true;

        public bool IsNavPagesEnabled
        {
            get => _isNavPagesEnabled;
            private set
            {
                if (SetProperty(ref _isNavPagesEnabled, value))
                    OnPropertyChanged(nameof(AreSignedInNavPagesEnabled));
            }
        }
        public bool HasHeaderTitleIcon => ShowHeaderTitleIcon;
        /// <summary>
        /// A special header always replaces the standard one. HidePageHeader hides only the
        /// standard header.
        /// </summary>
        public bool ShowStandardHeader => !HidePageHeader && !HasSpecialHeader;
        /// <summary>
        /// If HidePageHeader is true and HeaderContent is set, ShowStandardHeader is false but
        /// ShowHeader stays true.
        /// </summary>
        public bool ShowHeader => ShowStandardHeader || HasSpecialHeader;
        /// <summary>
        /// The footer separator appears when either tool entry is shown, so both flags notify it.
        /// </summary>
        public bool ShowFooterToolSeparator => ShowBridgeManagerNav || ShowLogNav;
        public bool ShowSecondSeparator => ShowProjectNav;
        public bool HasSpecialHeader => HeaderContent != null;
        public bool HasHeaderTitleOverride => !string.IsNullOrEmpty(HeaderTitle);
        public bool HasHeaderSubtitle => !string.IsNullOrEmpty(HeaderSubtitle);
        public bool HasHeaderMenu => HeaderMenu != null;
        /// <summary>
        /// A non-empty HeaderTitle replaces the breadcrumb. A null or empty title brings the
        /// breadcrumb back.
        /// </summary>
        public bool HasHeaderBreadcrumb => !HasHeaderTitleOverride;

        public string WindowTitleText => "Visual® Lighting Plugin for Autodesk Revit";
        public string DesignWithVisualNavLabel => "Design with Visual®";

        // Accent brushes derived from the current accent color.
        public System.Windows.Media.SolidColorBrush AccentBrush =>
            AccentBrushHelper.MakeSolid(AccentColors.ToColor(_appearanceService.CurrentAccentColor));
        public System.Windows.Media.SolidColorBrush AccentBadgeBrush =>
            AccentBrushHelper.MakeBadgeBrush(AccentColors.ToColor(_appearanceService.CurrentAccentColor));
        /// <summary>
        /// The theme is read on every get, and AccentTextBrush is not notified when the theme
        /// changes. It is raised only through the listed notifications or kak.
        /// </summary>
        public System.Windows.Media.SolidColorBrush AccentTextBrush =>
            AccentBrushHelper.MakeTextBrush(
                AccentColors.ToColor(_appearanceService.CurrentAccentColor),
                Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.Dark);

        public string SavingNavLabel => "Saving...";
        public string BridgeManagerNavLabel => "Bridge Manager";
        public string LogsNavLabel => "Logs";
        public string ProjectNavLabel => "Project";
        public string AccountUpdatesNavLabel => "Account & Updates";
        public string SettingsNavLabel => "Settings";

        private void OnExportShellFactsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means all properties may have changed, so it refreshes every
            // gate, the same as a change to any of the three listed facts.
            if (e.PropertyName is null
                or nameof(UI.VisualLighting.Features.Export.Interfaces.IExportShellFacts.RequiresWelcomeGate)
                or nameof(UI.VisualLighting.Features.Export.Interfaces.IExportShellFacts.AreNavPagesSafe)
                or nameof(UI.VisualLighting.Features.Export.Interfaces.IExportShellFacts.ShowSignInAccountCard))
                RefreshShellGates();
        }

        private void RefreshShellGates()
        {
            // With no export shell facts, the welcome gate is off and nav pages stay enabled, so
            // the shell does not lock itself.
            IsWelcomeGateActive = _exportShellFacts?.RequiresWelcomeGate ?? false;
            IsNavPagesEnabled = _exportShellFacts?.AreNavPagesSafe ?? true;
            // Export sign-in card only while the Export page is active.
            IsExportSignInCardVisible = IsExportPageActive &&
                (_exportShellFacts?.ShowSignInAccountCard ?? false);
        }

        private void OnAccountServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Sign-in changes affect only page enabling. Licence changes below affect the expired
            // gate and the badges.
            if (e.PropertyName is nameof(IAccountService.IsSignedIn) or
                nameof(IAccountService.HasAuthError))
                OnPropertyChanged(nameof(AreSignedInNavPagesEnabled));
            // HasLicenseError is listed as a trigger even though no badge reads it here, so any
            // licence error still forces a recheck.
            if (e.PropertyName is nameof(IAccountService.License) or
                nameof(IAccountService.IsLicenseBlocked) or
                nameof(IAccountService.HasLicenseError))
            {
                // The gate is updated before the badges are raised. The expired bubble reads
                // IsLicenseBlocked directly, so both agree after this call.
                IsLicenseExpiredGateActive = _accountService.IsLicenseBlocked;
                RaiseAllBadgeProperties();
            }
        }

        private void RaiseAllBadgeProperties()
        {
            OnPropertyChanged(nameof(IsTrial));
            OnPropertyChanged(nameof(ShowTitleBarTrialBubble));
            OnPropertyChanged(nameof(ShowTitleBarFullLicenseBadge));
            OnPropertyChanged(nameof(ShowTitleBarOfflineBadge));
            OnPropertyChanged(nameof(ShowTitleBarExpiredBubble));
            OnPropertyChanged(nameof(ShowTitleBarBadge));
        }

        [ObservableProperty] private string _title = "Design with Visual® — v1.0";
        [ObservableProperty] private bool _isNavigationPaneOpen = true;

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

        // Refreshes the shell gates whenever the Export page becomes active or inactive.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowTitleBarExpiredBubble))]
        [NotifyPropertyChangedFor(nameof(ShowTitleBarBadge))]
        private bool _isExportPageActive;
        /// <summary>
        /// Any change to the Export page state re-reads all shell gates, so the sign-in card is
        /// hidden or shown again at once.
        /// </summary>
        partial void OnIsExportPageActiveChanged(bool value) => RefreshShellGates();

        // Header
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSpecialHeader))]
        [NotifyPropertyChangedFor(nameof(ShowStandardHeader))]
        [NotifyPropertyChangedFor(nameof(ShowHeader))]
        private object? _headerContent;

        [ObservableProperty] private object? _headerActions;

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

        [ObservableProperty] private SymbolRegular _headerTitleIconSymbol = SymbolRegular.Document24;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasHeaderTitleIcon))]
        private bool _showHeaderTitleIcon;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowStandardHeader))]
        [NotifyPropertyChangedFor(nameof(ShowHeader))]
        private bool _hidePageHeader;

        /// <summary>
        /// Only AccentTextBrush is raised, because it is the only accent brush that depends on the
        /// theme.
        /// </summary>
        private void kak(Wpf.Ui.Appearance.ApplicationTheme theme, System.Windows.Media.Color accent) => OnPropertyChanged(nameof(AccentTextBrush));

    }
}
