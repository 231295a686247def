using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Shell;
using VisualRevitAddin.Core.Settings;
using Warp.BridgeCore.Models;
using Wpf.Ui;
using Wpf.Ui.Animations;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;

namespace UI.VisualLighting.Features.Settings.ViewModels;

/// <summary>
/// ViewModel for the Settings page that provides UI customization options.
/// This ViewModel handles theme selection and other user interface settings.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IAppearanceService _appearanceService;
    private readonly INavigationService _navigationService;
    private readonly MainWindowViewModel _mainWindowViewModel;
    private readonly IContentDialogService _dialogService;
    private readonly BridgeManagerService _bridgeManagerService;
    private readonly IDocumentSessionService _documentSessionService;
    private readonly AccountService _accountService;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly Lazy<IVisualLightingDataReset> _visualLightingDataReset;
    private bool _initialized;
    private bool _syncingUsePhasingFromSession;

    [ObservableProperty]
    private ThemeOption _selectedTheme;

    [ObservableProperty]
    private WindowBackdropType _selectedBackground;

    [ObservableProperty]
    private ShowConsoleMode _showConsole;

    [ObservableProperty]
    private bool _showBridgeManager;

    [ObservableProperty]
    private bool _showRevitPlugin;

    [ObservableProperty]
    private bool _showSceneSelector;

    [ObservableProperty]
    private bool _showCalculationDisplay;

    [ObservableProperty]
    private bool _showFloorPlansAssistant;

    [ObservableProperty]
    private bool _showLog;

    [ObservableProperty]
    private bool _showProjectPage;

    [ObservableProperty]
    private bool _showAccount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeUsePhasing))]
    private bool _usePhasing;

    [ObservableProperty]
    private bool _useRevitScene;

    [ObservableProperty]
    private bool _useTypeMarkForLuminaireLabels;

    [ObservableProperty]
    private double _defaultPowerFactor;

    [ObservableProperty]
    private bool _addElectricalConnector;

    [ObservableProperty]
    private ElectricalVoltageOption _selectedDefaultVoltage = new("Off", null);

    [ObservableProperty]
    private bool _showLevelsRoomsPage;

    [ObservableProperty]
    private bool _showVisibilityPage;

    [ObservableProperty]
    private bool _showMaterialsPage;

    [ObservableProperty]
    private bool _showLightsPage;

    [ObservableProperty]
    private bool _showAnalysisResultsPage;

    [ObservableProperty]
    private bool _showGuidedViewPage;

    [ObservableProperty]
    private bool _showGuidedDesignAreaPage;

    [ObservableProperty]
    private bool _showGuidedRecommendationsPage;

    [ObservableProperty]
    private bool _showGuidedLightsPage;

    [ObservableProperty]
    private bool _showGuidedResultsPage;

    [ObservableProperty]
    private bool _mockExportError;

    [ObservableProperty]
    private bool _mockImportError;

    /// <summary>
    /// Gets the available theme options.
    /// </summary>
    public List<ThemeOption> ThemeOptions { get; } = new() { ThemeOption.Light, ThemeOption.Dark, ThemeOption.Revit };

    /// <summary>
    /// Gets the background backdrop materials supported by the current Revit/WPF UI stack.
    /// </summary>
    public List<WindowBackdropType> BackgroundOptions { get; } = CreateBackgroundOptions();

    /// <summary>
    /// Gets the available console window modes.
    /// </summary>
    public List<ShowConsoleMode> ShowConsoleModes { get; } = new() { ShowConsoleMode.Auto, ShowConsoleMode.On, ShowConsoleMode.Off };

    /// <summary>
    /// Gets the available default electrical connector voltages.
    /// </summary>
    public List<ElectricalVoltageOption> DefaultVoltageOptions { get; } = new()
    {
        new ElectricalVoltageOption("Off", null),
        new ElectricalVoltageOption("12V", 12),
        new ElectricalVoltageOption("48V", 48),
        new ElectricalVoltageOption("120V", 120),
        new ElectricalVoltageOption("240V", 240),
        new ElectricalVoltageOption("277V", 277),
        new ElectricalVoltageOption("347V", 347),
        new ElectricalVoltageOption("480V", 480),
    };

    /// <summary>
    /// Initializes a new instance of <see cref = "SettingsViewModel" />.
    /// </summary>
    /// <param name = "appearanceService">The service responsible for managing UI appearance settings.</param>
    /// <param name = "navigationService">The service responsible for navigating to the Bridge Manager page.</param>
    /// <param name = "mainWindowViewModel">The main window view model aggregating shell-level view state.</param>
    public SettingsViewModel(
        IAppearanceService appearanceService,
        INavigationService navigationService,
        MainWindowViewModel mainWindowViewModel,
        IContentDialogService dialogService,
        BridgeManagerService bridgeManagerService,
        IDocumentSessionService documentSessionService,
        AccountService accountService,
        ILogger<SettingsViewModel> logger,
        Lazy<IVisualLightingDataReset> visualLightingDataReset)
    {
        _appearanceService = appearanceService;
        _navigationService = navigationService;
        _mainWindowViewModel = mainWindowViewModel;
        _dialogService = dialogService;
        _bridgeManagerService = bridgeManagerService;
        _documentSessionService = documentSessionService;
        _accountService = accountService;
        _logger = logger;
        _visualLightingDataReset = visualLightingDataReset;
        _documentSessionService.CurrentChanged += OnDocumentSessionChanged;                                        

        ApplySettings();

        ApplicationThemeManager.Changed += OnApplicationThemeChanged;
        _initialized = true;
    }

    public void OnNavigatedTo()
    {
        RefreshUsePhasingFromSession();
    }

    /// <summary>
    /// Copies Use Phasing from the active document session into the view model without writing back
    /// to document or appearance settings.
    /// </summary>
    private void RefreshUsePhasingFromSession()
    {
        var dispatcher = Application.Current?.Dispatcher ?? UIThread.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(RefreshUsePhasingFromSession);
            return;
        }

        _syncingUsePhasingFromSession = true;
        try
        {
            UsePhasing = _documentSessionService.EffectiveUsePhasing;
        }
        finally
        {
            _syncingUsePhasingFromSession = false;
        }

        OnPropertyChanged(nameof(CanChangeUsePhasing));
        OnPropertyChanged(nameof(UsePhasingDescription));
    }

    private void OnDocumentSessionChanged(object? sender, EventArgs e)
        => RefreshUsePhasingFromSession();

    /// <summary>
    /// Refreshes the theme-dependent scene selector icon when the application theme changes.
    /// </summary>
    private void OnApplicationThemeChanged(ApplicationTheme currentApplicationTheme, System.Windows.Media.Color systemAccent)
    {
        var dispatcher = Application.Current?.Dispatcher ?? UIThread.Dispatcher;
        if (dispatcher is null)
        {
            OnPropertyChanged(nameof(SceneSelectorIconSource));
            return;
        }

        _ = dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SceneSelectorIconSource)));
    }

    /// <summary>
    /// Gets whether the application is running in DEBUG mode.
    /// </summary>
    public bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif
    /// <summary>
    /// Gets the debug-only settings group title.
    /// </summary>
    public string DebugSettingsSectionTitle => "Debug Settings";

    /// <summary>
    /// Gets the feature flag group title.
    /// </summary>
    public string FeatureFlagTitle => "Application Feature Settings";

    /// <summary>
    /// Gets the user interface settings group title.
    /// </summary>
    public string UiSectionTitle => "User Interface";

    /// <summary>
    /// Gets the theme setting label.
    /// </summary>
    public string ThemeLabel => "Theme";

    /// <summary>
    /// Gets the theme setting description.
    /// </summary>
    public string ThemeDescription => "Customize the application theme";

    /// <summary>
    /// Gets the background effect setting label.
    /// </summary>
    public string BackgroundLabel => "Background effect";

    /// <summary>
    /// Gets the background effect setting description.
    /// </summary>
    public string BackgroundDescription => "Customize window backdrop material effect";

    /// <summary>
    /// Gets the reset settings button label.
    /// </summary>
    public string ResetSettingsLabel => "Reset settings";

    /// <summary>
    /// Gets the reset settings button description.
    /// </summary>
    public string ResetSettingsDescription => "Reset application settings to default";

    /// <summary>
    /// Gets the feature flags settings group title.
    /// </summary>
    public string PageSettingsSectionTitle => "Plugin Feature Flag";

    /// <summary>
    /// Gets the developer settings group title.
    /// </summary>
    public string DeveloperSectionTitle => "Developer Settings";

    /// <summary>
    /// Gets the Bridge Manager setting label.
    /// </summary>
    public string BridgeManagerLabel => "Bridge Manager";

    /// <summary>
    /// Gets the Bridge Manager setting description.
    /// </summary>
    public string BridgeManagerDescription => "Show the Bridge Manager page";

    /// <summary>
    /// Gets the Revit plugin setting label.
    /// </summary>
    public string RevitPluginLabel => "Visual® Lighting Plugin for Autodesk Revit";

    /// <summary>
    /// Gets the Revit plugin setting description.
    /// </summary>
    public string RevitPluginDescription => "Design with Visual®";

    /// <summary>
    /// Gets the scene selector setting label.
    /// </summary>
    public string SceneSelectorLabel => "Scene Selector";

    /// <summary>
    /// Gets the scene selector setting description.
    /// </summary>
    public string SceneSelectorDescription => "Select lighting scenes from the Revit ribbon panel";

    /// <summary>
    /// Gets the Fluent icon source for the scene selector setting row.
    /// </summary>
    public string SceneSelectorIconSource
        => ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark
            ? "pack://application:,,,/VisualRevitAddin;component/Resources/Icons/ViewOn-Dark-32.tiff"
            : "pack://application:,,,/VisualRevitAddin;component/Resources/Icons/ViewOn-Light-32.tiff";

    /// <summary>
    /// Gets the calculation display setting label.
    /// </summary>
    public string CalculationDisplayLabel => "Calculation Display";

    /// <summary>
    /// Gets the calculation display setting description.
    /// </summary>
    public string CalculationDisplayDescription => "Switch between Show Points, Heat Map, and Hide Result from the Revit ribbon panel";

    /// <summary>
    /// Gets the floor plan assistant setting label.
    /// </summary>
    public string FloorPlansAssistantLabel => "Floor Plan Audit";

    /// <summary>
    /// Gets the floor plan assistant setting description.
    /// </summary>
    public string FloorPlansAssistantDescription => "Open the floor plan audit workflow from the Revit ribbon panel";

    /// <summary>
    /// Gets the log page setting label.
    /// </summary>
    public string LogLabel => "Logs";

    /// <summary>
    /// Gets the log page setting description.
    /// </summary>
    public string LogDescription => "Show the Logs page";

    public string ProjectPageLabel => "Project";
    public string ProjectPageDescription
        => "Show the Project page with Project, Schedule, Results, Materials, and Visibility tab";

    /// <summary>
    /// Gets the account page setting label.
    /// </summary>
    public string AccountLabel => "Account & Updates";

    /// <summary>
    /// Gets the account page setting description.
    /// </summary>
    public string AccountDescription => "Show the Account & Updates page";

    /// <summary>
    /// Gets the console window setting label.
    /// </summary>
    public string ConsoleLabel => "Console Window";

    /// <summary>
    /// Gets the console window setting description.
    /// </summary>
    public string ConsoleDescription => "Show console window for Bridge and Engine components";

    /// <summary>
    /// Gets the dedicated STA thread setting label.
    /// </summary>
    public string StaThreadLabel => "Responsive UI (Experimental)";

    /// <summary>
    /// Gets the dedicated STA thread setting description.
    /// </summary>
    public string StaThreadDescription => "Run on a dedicated background thread to maintain UI responsiveness during intensive export and import operations\nDisable to resolve threading race conditions or instability";

    /// <summary>
    /// Gets the Revit phasing setting label.
    /// </summary>
    public string UsePhasingLabel => "Use Revit Phasing";

    /// <summary>
    /// Gets the Revit phasing setting description.
    /// </summary>
    public string UsePhasingDescription => _documentSessionService.IsUsePhasingLocked
        ? "Locked by this project's Visual® Lighting design"
        : "Mark existing lights removed or replaced by Visual® as demolished";

    /// <summary>
    /// Gets a value indicating whether the Revit phasing setting may be changed.
    /// </summary>
    public bool CanChangeUsePhasing => !_documentSessionService.IsUsePhasingLocked;

    /// <summary>
    /// Gets the Revit lighting scene setting label.
    /// </summary>
    public string UseRevitSceneLabel => "Create Revit lighting scene";

    /// <summary>
    /// Gets the Revit lighting scene setting description.
    /// </summary>
    public string UseRevitSceneDescription => "Export existing lights to \"Revit\" lighting scene instead of \"Default\"";

    /// <summary>
    /// Gets the default luminaire settings group title.
    /// </summary>
    public string LuminaireSettingsSectionTitle => "Luminaire Settings";

    /// <summary>
    /// Gets the use Type Mark for luminaire labels setting label.
    /// </summary>
    public string UseTypeMarkForLuminaireLabelsLabel => "Use Type Mark for Labels";

    /// <summary>
    /// Gets the use Type Mark for luminaire labels setting description.
    /// </summary>
    public string UseTypeMarkForLuminaireLabelsDescription
        => "Use each Revit family's Type Mark as its luminaire label\nLabels are generated automatically when Type Mark is blank or this setting is off";

    /// <summary>
    /// Gets the default power factor setting label.
    /// </summary>
    public string DefaultPowerFactorLabel => "Default Power Factor";

    /// <summary>
    /// Gets the default power factor setting description.
    /// </summary>
    public string DefaultPowerFactorDescription => "Apparent Load (VA) is derived from input wattage (VA = Watts / Power Factor)";

    /// <summary>
    /// Gets the electrical connector settings group title.
    /// </summary>
    public string ElectricalConnectorSectionTitle => "Electrical Connector";

    /// <summary>
    /// Gets the electrical connector setting label.
    /// </summary>
    public string AddElectricalConnectorLabel => "Enable Electrical Connector";

    /// <summary>
    /// Gets the electrical connector setting description.
    /// </summary>
    public string AddElectricalConnectorDescription => "Add an electrical connector to imported Visual® luminaires";

    /// <summary>
    /// Gets the default electrical connector voltage setting label.
    /// </summary>
    public string DefaultVoltageLabel => "Default Voltage";

    /// <summary>
    /// Gets the default electrical connector voltage setting description.
    /// </summary>
    public string DefaultVoltageDescription => "Set a default connector voltage for imported Visual® luminaires";

    /// <summary>
    /// Gets the destructive Visual® Lighting data reset setting label.
    /// </summary>
    public string ResetVisualLightingDataLabel => "Reset Visual® Lighting Data";

    /// <summary>
    /// Gets the destructive Visual® Lighting data reset setting description.
    /// </summary>
    public string ResetVisualLightingDataDescription
        => "Permanently delete all Visual® Lighting data for this Revit Project";

    /// <summary>
    /// Gets the destructive Visual® Lighting data reset button text.
    /// </summary>
    public string ResetVisualLightingDataButtonText => "Reset Data";

    /// <summary>
    /// Gets the Project page settings group title.
    /// </summary>
    public string DesignWithVisualSectionTitle => "Design with Visual®";

    /// <summary>
    /// Gets the Project page toggle label.
    /// </summary>
    public string ShowProjectPageLabel => "Project";

    /// <summary>
    /// Gets the Project page toggle description.
    /// </summary>
    public string ShowProjectPageDescription => "Show the Project tab in the Project page";

    /// <summary>
    /// Gets the Visibility page toggle label.
    /// </summary>
    public string ShowVisibilityPageLabel => "Visibility";

    /// <summary>
    /// Gets the Visibility page toggle description.
    /// </summary>
    public string ShowVisibilityPageDescription => "Show the Visibility tab in the Project page";

    /// <summary>
    /// Gets the Materials page toggle label.
    /// </summary>
    public string ShowMaterialsPageLabel => "Materials";

    /// <summary>
    /// Gets the Materials page toggle description.
    /// </summary>
    public string ShowMaterialsPageDescription => "Show the Materials tab in the Project page";

    /// <summary>
    /// Gets the Luminaire Schedule page toggle label.
    /// </summary>
    public string ShowLuminaireSchedulePageLabel => "Schedule";

    /// <summary>
    /// Gets the Luminaire Schedule page toggle description.
    /// </summary>
    public string ShowLuminaireSchedulePageDescription => "Show the Luminaire Schedule tab in the Project page";

    /// <summary>
    /// Gets the Calculation Results page toggle label.
    /// </summary>
    public string ShowCalculationResultsPageLabel => "Results";

    /// <summary>
    /// Gets the Calculation Results page toggle description.
    /// </summary>
    public string ShowCalculationResultsPageDescription => "Show the Calculation Results tab in the Project page";

    /// <summary>
    /// Gets the Guided pages settings group title.
    /// </summary>
    public string GuidedPagesSectionTitle => "Guided Pages";

    /// <summary>
    /// Gets the guided View page toggle label.
    /// </summary>
    public string ShowGuidedViewPageLabel => "View";

    /// <summary>
    /// Gets the guided View page toggle description.
    /// </summary>
    public string ShowGuidedViewPageDescription => "Show the View selection step in the guided workflow";

    /// <summary>
    /// Gets the guided Extents page toggle label.
    /// </summary>
    public string ShowGuidedExtentsPageLabel => "Extents";

    /// <summary>
    /// Gets the guided Extents page toggle description.
    /// </summary>
    public string ShowGuidedExtentsPageDescription => "Show the Extents step in the guided workflow";

    /// <summary>
    /// Gets the guided Optimize page toggle label.
    /// </summary>
    public string ShowGuidedOptimizePageLabel => "Optimize";

    /// <summary>
    /// Gets the guided Optimize page toggle description.
    /// </summary>
    public string ShowGuidedOptimizePageDescription => "Show the Optimize step in the guided workflow";

    /// <summary>
    /// Gets the guided Lights page toggle label.
    /// </summary>
    public string ShowGuidedLightsPageLabel => "Lights";

    /// <summary>
    /// Gets the guided Lights page toggle description.
    /// </summary>
    public string ShowGuidedLightsPageDescription => "Show the Lights step in the guided workflow";

    /// <summary>
    /// Gets the guided Results page toggle label.
    /// </summary>
    public string ShowGuidedResultsPageLabel => "Results";

    /// <summary>
    /// Gets the guided Results page toggle description.
    /// </summary>
    public string ShowGuidedResultsPageDescription => "Show the Results step in the guided workflow when calculation results are available";

    /// <summary>
    /// Gets the debug settings group title.
    /// </summary>
    public string DebugSectionTitle => "Debug Settings";

    /// <summary>
    /// Gets the mock export error setting label.
    /// </summary>
    public string MockExportErrorLabel => "Mock Export Error";

    /// <summary>
    /// Gets the mock export error setting description.
    /// </summary>
    public string MockExportErrorDescription => "Simulate a handled exception during export for testing error states";

    /// <summary>
    /// Gets the mock import error setting label.
    /// </summary>
    public string MockImportErrorLabel => "Mock Import Error";

    /// <summary>
    /// Gets the mock import error setting description.
    /// </summary>
    public string MockImportErrorDescription => "Simulate a handled exception during import for testing error states";

    /// <summary>
    /// Deletes the Visual® Lighting data of the current Revit project.
    /// </summary>
    [RelayCommand]
    private async Task ResetVisualLightingData()
        => await _visualLightingDataReset.Value.ResetVisualLightingDataAsync();

    /// <summary>
    /// Restores application appearance settings to their default values.
    /// </summary>
    [RelayCommand]
    private void ResetSettings()
    {
        SelectedTheme = ThemeOption.Revit;
        SelectedBackground = WindowBackdropType.None;
        ShowBridgeManager = false;
        ShowRevitPlugin = true;
        ShowSceneSelector = true;
        ShowCalculationDisplay = true;
        ShowFloorPlansAssistant = false;
        ShowLog = false;
        ShowProjectPage = true;
        ShowAccount = true;
        ShowConsole = ShowConsoleMode.Auto;
        UsePhasing = false;
        UseRevitScene = false;
        UseTypeMarkForLuminaireLabels = false;
        DefaultPowerFactor = 0.95;
        AddElectricalConnector = true;
        SelectedDefaultVoltage = DefaultVoltageOptions[0];
        ShowLevelsRoomsPage = true;
        ShowVisibilityPage = false;
        ShowMaterialsPage = false;
        ShowLightsPage = true;
        ShowAnalysisResultsPage = true;
        ShowGuidedViewPage = true;
        ShowGuidedDesignAreaPage = true;
        ShowGuidedRecommendationsPage = false;
        ShowGuidedLightsPage = true;
        ShowGuidedResultsPage = true;
        MockExportError = false;
        MockImportError = false;
    }

    /// <summary>
    /// Loads persisted appearance preferences into the view model.
    /// </summary>
    private void ApplySettings()
    {
        SelectedTheme = _appearanceService.CurrentTheme;
        SelectedBackground = GetSupportedBackgroundOrDefault(_appearanceService.CurrentBackground);

        // Reconcile the UI selection back to the service state when the persisted background has no
        // matching option in this environment.
        if (SelectedBackground != _appearanceService.CurrentBackground)
        {
            _appearanceService.ApplyBackground(SelectedBackground);
        }

        // Shows animation when navigate between page
        _navigationService.GetNavigationControl().Transition = Transition.FadeIn;

        ShowConsole = _appearanceService.ShowConsole;
        ShowBridgeManager = _appearanceService.ShowBridgeManager;
        ShowRevitPlugin = _appearanceService.ShowRevitPlugin;
        ShowSceneSelector = _appearanceService.ShowSceneSelector;
        ShowCalculationDisplay = _appearanceService.ShowCalculationDisplay;
        ShowFloorPlansAssistant = _appearanceService.ShowFloorPlansAssistant;
        ShowLog = _appearanceService.ShowLog;
        ShowProjectPage = _appearanceService.ShowProjectPage;
        ShowAccount = _appearanceService.ShowAccount;
        UsePhasing = _documentSessionService.EffectiveUsePhasing;
        UseRevitScene = _appearanceService.UseRevitScene;
        UseTypeMarkForLuminaireLabels = _appearanceService.UseTypeMarkForLuminaireLabels;
        DefaultPowerFactor = _appearanceService.DefaultPowerFactor;
        AddElectricalConnector = _appearanceService.AddElectricalConnector;
        SelectedDefaultVoltage = DefaultVoltageOptions.FirstOrDefault(
                option => option.Value == _appearanceService.DefaultVoltage)
            ?? DefaultVoltageOptions[0];
        ShowLevelsRoomsPage = _appearanceService.ShowLevelsRoomsPage;
        ShowVisibilityPage = _appearanceService.ShowVisibilityPage;
        ShowMaterialsPage = _appearanceService.ShowMaterialsPage;
        ShowLightsPage = _appearanceService.ShowLightsPage;
        ShowAnalysisResultsPage = _appearanceService.ShowAnalysisResultsPage;
        ShowGuidedViewPage = _appearanceService.ShowGuidedViewPage;
        ShowGuidedDesignAreaPage = _appearanceService.ShowGuidedDesignAreaPage;
        ShowGuidedRecommendationsPage = _appearanceService.ShowGuidedRecommendationsPage;
        ShowGuidedLightsPage = _appearanceService.ShowGuidedLightsPage;
        ShowGuidedResultsPage = _appearanceService.ShowGuidedResultsPage;
        MockExportError = _appearanceService.MockExportError;
        MockImportError = _appearanceService.MockImportError;
    }

    /// <summary>
    /// Returns the given background when it is supported, otherwise <see cref="WindowBackdropType.None"/>.
    /// </summary>
    private WindowBackdropType GetSupportedBackgroundOrDefault(WindowBackdropType background)
    {
        return BackgroundOptions.Contains(background) ? background : WindowBackdropType.None;
    }

    /// <summary>
    /// Handles the selected theme change event and applies the corresponding theme through the appearance service.
    /// </summary>
    /// <param name = "value">The selected theme option.</param>
    partial void OnSelectedThemeChanged(ThemeOption value)
    { 
        if (!_initialized) return;

        _appearanceService.ApplyTheme(value);
    }

    /// <summary>
    /// Handles the selected background change event and applies the corresponding backdrop effect through the appearance service.
    /// </summary>
    /// <param name = "value">The selected background option.</param>
    partial void OnSelectedBackgroundChanged(WindowBackdropType value)
    {
        if (!_initialized) return;

        if (!BackgroundOptions.Contains(value))
        {
            SelectedBackground = WindowBackdropType.None;
            return;
        }

        _appearanceService.ApplyBackground(value);
    }

    /// <summary>
    /// Handles the ShowConsole change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">The selected ShowConsole mode.</param>
    partial void OnShowConsoleChanged(ShowConsoleMode value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowConsole(value);

        // Show restart dialog only if bridge is currently running
        if (_bridgeManagerService.HasActiveBridge)
        {
            _ = (UIThread.Dispatcher ?? Application.Current!.Dispatcher).InvokeAsync(async () =>
            {
                try
                {
                    // Show dialog on UI thread
                    ContentDialogResult dialogResult = await _dialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
                    {
                        Title = "Restart Required",
                        Content = "Please close and reopen the Bridge Manager for this change to take effect.\nClose now?",
                        PrimaryButtonText = "Close",
                        CloseButtonText = "Later",
                        DefaultButton = ContentDialogButton.Close
                    }, default);

                    if (dialogResult == ContentDialogResult.Primary)
                    {
                        // Close the active window on UI thread
                        UIThread.ActiveWindow?.Close();
                    }
#pragma warning disable CA1031 // Do not catch general exception types
                }
                catch (Exception ex)
#pragma warning restore CA1031 // Do not catch general exception types
                {
                    _logger.LogError(ex, "Error showing restart dialog after ShowConsole change");
                }
            });
        }
    }

    /// <summary>
    /// Handles the ShowBridgeManager change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether the Bridge Manager page should be shown.</param>
    partial void OnShowBridgeManagerChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowBridgeManager(value);
        _mainWindowViewModel.ShowBridgeManager = value;
    }

    /// <summary>
    /// Handles the ShowRevitPlugin change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether the Revit plugin should be shown.</param>
    partial void OnShowRevitPluginChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowRevitPlugin(value);
    }

    /// <summary>
    /// Handles the ShowSceneSelector change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether the scene selector should be shown.</param>
    partial void OnShowSceneSelectorChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowSceneSelector(value);
    }

    /// <summary>
    /// Handles the ShowCalculationDisplay change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether the calculation display button should be shown.</param>
    partial void OnShowCalculationDisplayChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowCalculationDisplay(value);
    }

    /// <summary>
    /// Handles the ShowFloorPlansAssistant change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether the floor plan assistant button should be shown.</param>
    partial void OnShowFloorPlansAssistantChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowFloorPlansAssistant(value);
    }

    /// <summary>
    /// Handles the ShowLog change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether the log page should be shown.</param>
    partial void OnShowLogChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowLog(value);
        _mainWindowViewModel.ShowLog = value;
    }

    /// <summary>
    /// Handles the ShowProjectPage change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether the Project page should be shown.</param>
    partial void OnShowProjectPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowProjectPage(value);
        _mainWindowViewModel.ShowProjectPage = value;
    }

    /// <summary>
    /// Handles the ShowAccount change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether the account page should be shown.</param>
    partial void OnShowAccountChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowAccount(value);
        _mainWindowViewModel.ShowAccount = value;
    }

    /// <summary>
    /// Handles the UsePhasing change event and writes the default used to bind future workspaces.
    /// </summary>
    /// <param name = "value">A value indicating whether new projects use Revit Phasing.</param>
    partial void OnUsePhasingChanged(bool value)
    {
        if (!_initialized) return;

        if (_syncingUsePhasingFromSession) return;

        if (_documentSessionService.IsUsePhasingLocked)
        {
            _appearanceService.ApplyUsePhasing(value);
            _documentSessionService.UpdateUsePhasingDefault(value);
            _logger.LogInformation(
                "Updated default phasing to {UsePhasing}; active document remains locked to {EffectiveUsePhasing}",
                value,
                _documentSessionService.EffectiveUsePhasing);

            RefreshUsePhasingFromSession();
            return;
        }

        _appearanceService.ApplyUsePhasing(value);
        _documentSessionService.UpdateUsePhasingDefault(value);
    }

    /// <summary>
    /// Handles the UseRevitScene change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether existing lights are exported to the "Revit" lighting scene.</param>
    partial void OnUseRevitSceneChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyUseRevitScene(value);
    }

    /// <summary>
    /// Handles the use Type Mark for luminaire labels change event and applies the corresponding setting.
    /// </summary>
    partial void OnUseTypeMarkForLuminaireLabelsChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyUseTypeMarkForLuminaireLabels(value);
    }

    /// <summary>
    /// Handles the default power factor change event and applies the corresponding setting.
    /// </summary>
    partial void OnDefaultPowerFactorChanged(double value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyDefaultPowerFactor(value);
    }

    /// <summary>
    /// Handles the AddElectricalConnector change event and applies the corresponding setting.
    /// </summary>
    partial void OnAddElectricalConnectorChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyAddElectricalConnector(value);
    }

    /// <summary>
    /// Handles the default electrical connector voltage change event and applies the corresponding setting.
    /// </summary>
    partial void OnSelectedDefaultVoltageChanged(ElectricalVoltageOption? value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyDefaultVoltage(value?.Value);
    }

    /// <summary>
    /// Handles the ShowLevelsRoomsPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowLevelsRoomsPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowLevelsRoomsPage(value);
    }

    /// <summary>
    /// Handles the ShowVisibilityPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowVisibilityPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowVisibilityPage(value);
    }

    /// <summary>
    /// Handles the ShowMaterialsPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowMaterialsPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowMaterialsPage(value);
    }

    /// <summary>
    /// Handles the ShowLightsPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowLightsPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowLightsPage(value);
    }

    /// <summary>
    /// Handles the ShowAnalysisResultsPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowAnalysisResultsPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowAnalysisResultsPage(value);
    }

    /// <summary>
    /// Handles the ShowGuidedViewPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowGuidedViewPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowGuidedViewPage(value);
    }

    /// <summary>
    /// Handles the ShowGuidedDesignAreaPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowGuidedDesignAreaPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowGuidedDesignAreaPage(value);
    }

    /// <summary>
    /// Handles the ShowGuidedRecommendationsPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowGuidedRecommendationsPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowGuidedRecommendationsPage(value);
    }

    /// <summary>
    /// Handles the ShowGuidedLightsPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowGuidedLightsPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowGuidedLightsPage(value);
    }

    /// <summary>
    /// Handles the ShowGuidedResultsPage change event and applies the corresponding setting.
    /// </summary>
    partial void OnShowGuidedResultsPageChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.ApplyShowGuidedResultsPage(value);
    }

    /// <summary>
    /// Handles the MockExportError change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether mock export error should be enabled.</param>
    partial void OnMockExportErrorChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.SetMockExportError(value);
    }

    /// <summary>
    /// Handles the MockImportError change event and applies the corresponding setting through the appearance service.
    /// </summary>
    /// <param name = "value">A value indicating whether mock import error should be enabled.</param>
    partial void OnMockImportErrorChanged(bool value)
    {
        if (!_initialized) return;

        _appearanceService.SetMockImportError(value);
    }
}
