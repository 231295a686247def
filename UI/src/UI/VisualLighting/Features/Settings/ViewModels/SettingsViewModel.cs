using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Shell;
using UI.VisualLighting.Services.Interfaces;
using Warp.BridgeCore.Models;
using Wpf.Ui;
using Wpf.Ui.Animations;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;

namespace UI.VisualLighting.Features.Settings.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IAppearanceService _appearanceService;
    private readonly INavigationService _navigationService;
    private readonly MainWindowViewModel _mainWindowViewModel;
    private readonly IContentDialogService _dialogService;
    private readonly BridgeManagerService _bridgeManagerService;
    private readonly IDocumentSessionService _documentSessionService;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly Lazy<IVisualLightingDataReset> _visualLightingDataReset;
    private readonly bool _initialized;
    private bool _syncingUsePhasingFromSession;

    [ObservableProperty] private ElectricalVoltageOption _selectedDefaultVoltage = new("Off", null);

    public List<ThemeOption> ThemeOptions { get; } = new()
    {
        ThemeOption.Light,
        ThemeOption.Dark,
        ThemeOption.Revit
    };

    public List<WindowBackdropType> BackgroundOptions { get; } = CreateBackgroundOptions();

    public List<VisualRevitAddin.Core.Settings.ShowConsoleMode> ShowConsoleModes { get; } = new()
    {
        VisualRevitAddin.Core.Settings.ShowConsoleMode.Auto,
        VisualRevitAddin.Core.Settings.ShowConsoleMode.On,
        VisualRevitAddin.Core.Settings.ShowConsoleMode.Off
    };

    public List<ElectricalVoltageOption> DefaultVoltageOptions { get; } = new()
    {
        new ElectricalVoltageOption("Off", null),
        new ElectricalVoltageOption("12V", 12),
        new ElectricalVoltageOption("48V", 48),
        new ElectricalVoltageOption("120V", 120),
        new ElectricalVoltageOption("240V", 240),
        new ElectricalVoltageOption("277V", 277),
        new ElectricalVoltageOption("347V", 347),
        new ElectricalVoltageOption("480V", 480)
    };

    public SettingsViewModel(
        IAppearanceService appearanceService,
        INavigationService navigationService,
        MainWindowViewModel mainWindowViewModel,
        IContentDialogService dialogService,
        BridgeManagerService bridgeManagerService,
        IDocumentSessionService documentSessionService,
        ILogger<SettingsViewModel> logger,
        Lazy<IVisualLightingDataReset> visualLightingDataReset
    )
    {
        _appearanceService = appearanceService;
        _navigationService = navigationService;
        _mainWindowViewModel = mainWindowViewModel;
        _dialogService = dialogService;
        _bridgeManagerService = bridgeManagerService;
        _documentSessionService = documentSessionService;
        _logger = logger;
        _visualLightingDataReset = visualLightingDataReset;
        _documentSessionService.CurrentChanged += (_, _) => RefreshUsePhasingFromSession();

        ApplySettings();

        // Keep the theme-dependent scene selector icon in sync with theme changes.
        ApplicationThemeManager.Changed += (_, _) =>
        {
            var dispatcher = UIThread.Dispatcher;
            if (dispatcher == null)
            {
                OnPropertyChanged(nameof(SceneSelectorIconSource));
                return;
            }

            dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SceneSelectorIconSource)));
        };

        _initialized = true;
    }

    public void OnNavigatedTo()
    {
        RefreshUsePhasingFromSession();
    }

    private void RefreshUsePhasingFromSession()
    {
        var dispatcher = UIThread.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(RefreshUsePhasingFromSession);
            return;
        }

        using (SuppressScope.Begin(() => _syncingUsePhasingFromSession, v => _syncingUsePhasingFromSession = v))
        {
            UsePhasing = _documentSessionService.EffectiveUsePhasing;
        }

        OnPropertyChanged(nameof(CanChangeUsePhasing));
        OnPropertyChanged(nameof(UsePhasingDescription));
    }

    public bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    public string DebugSettingsSectionTitle => "Debug Settings";

    public string FeatureFlagTitle => "Application Feature Settings";
    public string UiSectionTitle => "User Interface";
    public string ThemeLabel => "Theme";
    public string ThemeDescription => "Customize the application theme";
    public string BackgroundLabel => "Background effect";
    public string BackgroundDescription => "Customize window backdrop material effect";
    public string ResetSettingsLabel => "Reset settings";
    public string ResetSettingsDescription => "Reset application settings to default";
    public string PageSettingsSectionTitle => "Plugin Feature Flag";
    public string DeveloperSectionTitle => "Developer Settings";
    public string BridgeManagerLabel => "Bridge Manager";
    public string BridgeManagerDescription => "Show the Bridge Manager page";
    public string RevitPluginLabel => "Visual® Lighting Plugin for Autodesk Revit";
    public string RevitPluginDescription => "Design with Visual®";
    public string SceneSelectorLabel => "Scene Selector";
    public string SceneSelectorDescription => "Select lighting scenes from the Revit ribbon panel";
    public string SceneSelectorIconSource =>
        ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark
            ? "pack://application:,,,/VisualRevitAddin;component/Resources/Icons/ViewOn-Dark-32.tiff"
            : "pack://application:,,,/VisualRevitAddin;component/Resources/Icons/ViewOn-Light-32.tiff";
    public string CalculationDisplayLabel => "Calculation Display";
    public string CalculationDisplayDescription => "Switch between Show Points, Heat Map, and Hide Result from the Revit ribbon panel";
    public string FloorPlansAssistantLabel => "Floor Plan Audit";
    public string FloorPlansAssistantDescription => "Open the floor plan audit workflow from the Revit ribbon panel";
    public string LogLabel => "Logs";
    public string LogDescription => "Show the Logs page";
    public string ProjectPageLabel => "Project";
    public string ProjectPageDescription => "Show the Project page with Project, Schedule, Results, Materials, and Visibility tab";
    public string AccountLabel => "Account & Updates";
    public string AccountDescription => "Show the Account & Updates page";
    public string ConsoleLabel => "Console Window";
    public string ConsoleDescription => "Show console window for Bridge and Engine components";
    public string UsePhasingLabel => "Use Revit Phasing";

    public string UsePhasingDescription =>
        _documentSessionService.IsUsePhasingLocked
            ? "Locked by this project's Visual® Lighting design"
            : "Mark existing lights removed or replaced by Visual® as demolished";

    public bool CanChangeUsePhasing => !_documentSessionService.IsUsePhasingLocked;
    public string UseRevitSceneLabel => "Create Revit lighting scene";
    public string UseRevitSceneDescription => "Export existing lights to \"Revit\" lighting scene instead of \"Default\"";
    public string LuminaireSettingsSectionTitle => "Luminaire Settings";
    public string UseTypeMarkForLuminaireLabelsLabel => "Use Type Mark for Labels";
    public string UseTypeMarkForLuminaireLabelsDescription => "Use each Revit family's Type Mark as its luminaire label\nLabels are generated automatically when Type Mark is blank or this setting is off";
    public string DefaultPowerFactorLabel => "Default Power Factor";
    public string DefaultPowerFactorDescription => "Apparent Load (VA) is derived from input wattage (VA = Watts / Power Factor)";
    public string ElectricalConnectorSectionTitle => "Electrical Connector";
    public string AddElectricalConnectorLabel => "Enable Electrical Connector";
    public string AddElectricalConnectorDescription => "Add an electrical connector to imported Visual® luminaires";
    public string DefaultVoltageLabel => "Default Voltage";
    public string DefaultVoltageDescription => "Set a default connector voltage for imported Visual® luminaires";
    public string ResetVisualLightingDataLabel => "Reset Visual® Lighting Data";
    public string ResetVisualLightingDataDescription => "Permanently delete all Visual® Lighting data for this Revit Project";
    public string ResetVisualLightingDataButtonText => "Reset Data";

    public string DesignWithVisualSectionTitle => "Design with Visual®";
    public string ShowProjectPageLabel => "Project";
    public string ShowProjectPageDescription => "Show the Project tab in the Project page";
    public string ShowVisibilityPageLabel => "Visibility";
    public string ShowVisibilityPageDescription => "Show the Visibility tab in the Project page";
    public string ShowMaterialsPageLabel => "Materials";
    public string ShowMaterialsPageDescription => "Show the Materials tab in the Project page";
    public string ShowLuminaireSchedulePageLabel => "Schedule";
    public string ShowLuminaireSchedulePageDescription => "Show the Luminaire Schedule tab in the Project page";
    public string ShowCalculationResultsPageLabel => "Results";
    public string ShowCalculationResultsPageDescription => "Show the Calculation Results tab in the Project page";
    public string GuidedPagesSectionTitle => "Guided Pages";
    public string ShowGuidedViewPageLabel => "View";
    public string ShowGuidedViewPageDescription => "Show the View selection step in the guided workflow";
    public string ShowGuidedExtentsPageLabel => "Extents";
    public string ShowGuidedExtentsPageDescription => "Show the Extents step in the guided workflow";
    public string ShowGuidedOptimizePageLabel => "Optimize";
    public string ShowGuidedOptimizePageDescription => "Show the Optimize step in the guided workflow";
    public string ShowGuidedLightsPageLabel => "Lights";
    public string ShowGuidedLightsPageDescription => "Show the Lights step in the guided workflow";
    public string ShowGuidedResultsPageLabel => "Results";
    public string ShowGuidedResultsPageDescription => "Show the Results step in the guided workflow when calculation results are available";

    public string DebugSectionTitle => "Debug Settings";
    public string MockExportErrorLabel => "Mock Export Error";
    public string MockExportErrorDescription => "Simulate a handled exception during export for testing error states";
    public string MockImportErrorLabel => "Mock Import Error";
    public string MockImportErrorDescription => "Simulate a handled exception during import for testing error states";

    [RelayCommand]
    private async Task ResetVisualLightingData()
    {
        await _visualLightingDataReset.Value.ResetVisualLightingDataAsync();
    }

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
        ShowConsole = VisualRevitAddin.Core.Settings.ShowConsoleMode.Auto;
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

    private void ApplySettings()
    {
        SelectedTheme = _appearanceService.CurrentTheme;
        SelectedBackground = GetSupportedBackgroundOrDefault(_appearanceService.CurrentBackground);
        if (SelectedBackground != _appearanceService.CurrentBackground)
        {
            _appearanceService.ApplyBackground(SelectedBackground);
        }

        _navigationService.GetNavigationControl().Transition = Transition.FadeIn;
        ShowConsole = _appearanceService.Preferences.ShowConsole;
        ShowBridgeManager = _appearanceService.PluginFlags.BridgeManager;
        ShowRevitPlugin = _appearanceService.ShowRevitPlugin;
        ShowSceneSelector = _appearanceService.ApplicationFlags.ShowSceneSelector;
        ShowCalculationDisplay = _appearanceService.ApplicationFlags.ShowCalculationDisplay;
        ShowFloorPlansAssistant = _appearanceService.ApplicationFlags.ShowFloorPlansAssistant;
        ShowLog = _appearanceService.PluginFlags.ShowLog;
        ShowProjectPage = _appearanceService.PluginFlags.ShowProjectPage;
        ShowAccount = _appearanceService.PluginFlags.ShowAccount;
        UsePhasing = _documentSessionService.EffectiveUsePhasing;
        UseRevitScene = _appearanceService.Preferences.UseRevitScene;
        UseTypeMarkForLuminaireLabels = _appearanceService.Preferences.UseTypeMarkForLuminaireLabels;
        DefaultPowerFactor = _appearanceService.Preferences.DefaultPowerFactor;
        AddElectricalConnector = _appearanceService.Preferences.AddElectricalConnector;
        SelectedDefaultVoltage = DefaultVoltageOptions.FirstOrDefault(option =>
            option.Value == _appearanceService.Preferences.DefaultVoltage) ?? DefaultVoltageOptions[0];
        ShowLevelsRoomsPage = _appearanceService.PluginFlags.ShowLevelsRoomsPage;
        ShowVisibilityPage = _appearanceService.PluginFlags.ShowVisibilityPage;
        ShowMaterialsPage = _appearanceService.PluginFlags.ShowMaterialsPage;
        ShowLightsPage = _appearanceService.PluginFlags.ShowLightsPage;
        ShowAnalysisResultsPage = _appearanceService.PluginFlags.ShowAnalysisResultsPage;
        ShowGuidedViewPage = _appearanceService.PluginFlags.ShowGuidedViewPage;
        ShowGuidedDesignAreaPage = _appearanceService.PluginFlags.ShowGuidedDesignAreaPage;
        ShowGuidedRecommendationsPage = _appearanceService.PluginFlags.ShowGuidedRecommendationsPage;
        ShowGuidedLightsPage = _appearanceService.PluginFlags.ShowGuidedLightsPage;
        ShowGuidedResultsPage = _appearanceService.PluginFlags.ShowGuidedResultsPage;
        MockExportError = _appearanceService.MockExportError;
        MockImportError = _appearanceService.MockImportError;
    }
    
    private WindowBackdropType GetSupportedBackgroundOrDefault(WindowBackdropType background)
    {
        return BackgroundOptions.Contains(background)
            ? background
            : WindowBackdropType.None;
    }

    [ObservableProperty] private ThemeOption _selectedTheme;
    [ObservableProperty] private WindowBackdropType _selectedBackground;
    [ObservableProperty] private VisualRevitAddin.Core.Settings.ShowConsoleMode _showConsole;
    [ObservableProperty] private bool _showBridgeManager;
    [ObservableProperty] private bool _showRevitPlugin;
    [ObservableProperty] private bool _showSceneSelector;
    [ObservableProperty] private bool _showCalculationDisplay;
    [ObservableProperty] private bool _showFloorPlansAssistant;
    [ObservableProperty] private bool _showLog;
    [ObservableProperty] private bool _showProjectPage;
    [ObservableProperty] private bool _showAccount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanChangeUsePhasing))] private bool _usePhasing;
    [ObservableProperty] private bool _useRevitScene;
    [ObservableProperty] private bool _useTypeMarkForLuminaireLabels;
    [ObservableProperty] private double _defaultPowerFactor;
    [ObservableProperty] private bool _addElectricalConnector;
    [ObservableProperty] private bool _showLevelsRoomsPage;
    [ObservableProperty] private bool _showVisibilityPage;
    [ObservableProperty] private bool _showMaterialsPage;
    [ObservableProperty] private bool _showLightsPage;
    [ObservableProperty] private bool _showAnalysisResultsPage;
    [ObservableProperty] private bool _showGuidedViewPage;
    [ObservableProperty] private bool _showGuidedDesignAreaPage;
    [ObservableProperty] private bool _showGuidedRecommendationsPage;
    [ObservableProperty] private bool _showGuidedLightsPage;
    [ObservableProperty] private bool _showGuidedResultsPage;
    [ObservableProperty] private bool _mockExportError;
    [ObservableProperty] private bool _mockImportError;

    partial void OnSelectedThemeChanged(ThemeOption value)
    {
        if (!_initialized) return;
        _appearanceService.ApplyTheme(value);
    }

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

    partial void OnShowConsoleChanged(VisualRevitAddin.Core.Settings.ShowConsoleMode value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.UserPreferences.ShowConsole = value; });

        if (_bridgeManagerService.HasActiveBridge)
        {
            UIThread.GetDispatcher().InvokeAsync(async () =>
            {
                try
                {
                    var result = await _dialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
                    {
                        Title = "Restart Required",
                        Content = "Please close and reopen the Bridge Manager for this change to take effect.\nClose now?",
                        PrimaryButtonText = "Close",
                        CloseButtonText = "Later",
                        DefaultButton = ContentDialogButton.Close
                    });

                    if (result == ContentDialogResult.Primary)
                    {
                        UIThread.ActiveWindow?.Close();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error showing restart dialog after ShowConsole change");
                }
            });
        }
    }

    partial void OnShowBridgeManagerChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.BridgeManager = value; });
        _mainWindowViewModel.ShowBridgeManager = value;
    }

    partial void OnShowRevitPluginChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.ApplicationFeatureFlags.ShowRevitPlugin = value; });
    }

    partial void OnShowSceneSelectorChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.ApplicationFeatureFlags.ShowSceneSelector = value; });
    }

    partial void OnShowCalculationDisplayChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.ApplicationFeatureFlags.ShowCalculationDisplay = value; });
    }

    partial void OnShowFloorPlansAssistantChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.ApplicationFeatureFlags.ShowFloorPlansAssistant = value; });
    }

    partial void OnShowLogChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowLog = value; });
        _mainWindowViewModel.ShowLog = value;
    }

    partial void OnShowProjectPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowProjectPage = value; });
        _mainWindowViewModel.ShowProjectPage = value;
    }

    partial void OnShowAccountChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowAccount = value; });
        _mainWindowViewModel.ShowAccount = value;
    }

    partial void OnUsePhasingChanged(bool value)
    {
        if (!_initialized)
            return;

        if (_syncingUsePhasingFromSession)
            return;

        if (_documentSessionService.IsUsePhasingLocked)
        {
            _appearanceService.Update(c => { c.UserPreferences.UsePhasing = value; });
            _documentSessionService.UpdateUsePhasingDefault(value);
            _logger.LogInformation(
                "Updated default phasing to {UsePhasing}; active document remains locked to {EffectiveUsePhasing}",
                value,
                _documentSessionService.EffectiveUsePhasing);

            RefreshUsePhasingFromSession();
        }
        else
        {
            _appearanceService.Update(c => { c.UserPreferences.UsePhasing = value; });
            _documentSessionService.UpdateUsePhasingDefault(value);
        }
    }

    partial void OnUseRevitSceneChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.UserPreferences.UseRevitScene = value; });
    }
    
    partial void OnUseTypeMarkForLuminaireLabelsChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.UserPreferences.UseTypeMarkForLuminaireLabels = value; });
    }

    partial void OnDefaultPowerFactorChanged(double value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.UserPreferences.DefaultPowerFactor = value; });
    }

    partial void OnAddElectricalConnectorChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.UserPreferences.AddElectricalConnector = value; });
    }

    partial void OnSelectedDefaultVoltageChanged(ElectricalVoltageOption value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.UserPreferences.DefaultVoltage = value?.Value; });
    }

    partial void OnShowLevelsRoomsPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowLevelsRoomsPage = value; });
    }

    partial void OnShowVisibilityPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowVisibilityPage = value; });
    }

    partial void OnShowMaterialsPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowMaterialsPage = value; });
    }

    partial void OnShowLightsPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowLightsPage = value; });
    }

    partial void OnShowAnalysisResultsPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowAnalysisResultsPage = value; });
    }

    partial void OnShowGuidedViewPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowGuidedViewPage = value; });
    }

    partial void OnShowGuidedDesignAreaPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowGuidedDesignAreaPage = value; });
    }

    partial void OnShowGuidedRecommendationsPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowGuidedRecommendationsPage = value; });
    }

    partial void OnShowGuidedLightsPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowGuidedLightsPage = value; });
    }

    partial void OnShowGuidedResultsPageChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.Update(c => { c.PluginFeatureFlags.ShowGuidedResultsPage = value; });
    }

    partial void OnMockExportErrorChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.SetMockExportError(value);
    }

    partial void OnMockImportErrorChanged(bool value)
    {
        if (!_initialized) return;
        _appearanceService.SetMockImportError(value);
    }
}
