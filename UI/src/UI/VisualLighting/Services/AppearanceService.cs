/*
 * Loads the add-in's settings once from a JSON path and routes every change through Update. Under
 * a lock, Update edits the settings object, saves the whole file back to the same path and
 * republishes the preferences and plugin flags to their static Current holders. Readers such as
 * CurrentTheme and the Show properties read the in-memory settings without the lock and raise no
 * change notification. Only ApplyTheme also pushes its choice to the WPF-UI theme manager, and the
 * mock error flags stay in memory and are never saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UI.VisualLighting.Services.Interfaces;
using VisualRevitAddin.Core.Settings;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Services;

/// <summary>
/// Keeps the add-in's settings in one JSON file (<see cref="AddinSettings.DefaultPath"/> unless
/// another path is given) and applies the theme choice to the WPF-UI theme manager.
/// </summary>
public sealed class AppearanceService : IAppearanceService
{
    /// <summary>
    /// Every save in Update writes back to this path, the one the settings were loaded from.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Serialises Update so the edit, the save and the publish of one change never interleave with
    /// another's.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Loaded once in the constructor and then edited in place; every getter below reads through
    /// it.
    /// </summary>
    private AddinSettings _settings;

    public AppearanceService() : this(AddinSettings.DefaultPath)
    {
    }

    public AppearanceService(string settingsPath)
    {
        _path = settingsPath;
        _settings = AddinSettings.Load(settingsPath);
        // Publishing at the end of construction sets the static Current holders before any Update,
        // so the running add-in sees the loaded preferences at once.
        Publish();
    }

    /// <summary>
    /// Stored text is parsed by name, e.g. "Dark" gives Dark; text that does not parse, null
    /// included, falls back to Revit.
    /// </summary>
    public ThemeOption CurrentTheme =>
        Enum.TryParse<ThemeOption>(_settings.UserPreferences.Theme, out var theme) ? theme : ThemeOption.Revit;

    /// <summary>
    /// Same rule as the theme, falling back to None.
    /// </summary>
    public WindowBackdropType CurrentBackground =>
        Enum.TryParse<WindowBackdropType>(_settings.UserPreferences.Background, out var background) ? background : WindowBackdropType.None;

    public string CurrentAccentColor => _settings.UserPreferences.AccentColor;

    /// <summary>
    /// The choice is saved before it is applied; the theme manager gets Dark only for Dark, and
    /// Light for both Light and Revit.
    /// </summary>
    public void ApplyTheme(ThemeOption theme)
    {
        Update(s => s.UserPreferences.Theme = theme.ToString());
        ApplicationThemeManager.Apply(ToApplicationTheme(theme));
    }

    /// <summary>Revit's own theme is not known here; it is shown as the light theme.</summary>
    public static ApplicationTheme ToApplicationTheme(ThemeOption theme) =>
        theme == ThemeOption.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light;

    /// <summary>
    /// Only saved and published; nothing here applies the backdrop to a window.
    /// </summary>
    public void ApplyBackground(WindowBackdropType background) =>
        Update(s => s.UserPreferences.Background = background.ToString());

    public void ApplyAccentColor(string accentColor) =>
        Update(s => s.UserPreferences.AccentColor = accentColor);

    /// <summary>
    /// These hand out the live settings objects: a write through them skips Update, so it is
    /// neither saved nor republished.
    /// </summary>
    public UserPreferences Preferences => _settings.UserPreferences;
    public PluginFeatureFlags PluginFlags => _settings.PluginFeatureFlags;
    public ApplicationFeatureFlags ApplicationFlags => _settings.ApplicationFeatureFlags;

    /// <summary>
    /// If change throws, the file is not saved and nothing is republished. If the save throws, the
    /// in-memory edit stays but Publish is skipped. The lock is released either way.
    /// </summary>
    public void Update(Action<AddinSettings> change)
    {
        lock (_gate)
        {
            change(_settings);
            _settings.Save(_path);
            Publish();
        }
    }

    /// <summary>The running add-in reads its preferences and flags through the static Current.</summary>
    private void Publish()
    {
        // Only the user preferences and plugin feature flags get a static holder; the application
        // feature flags are not published here.
        VisualRevitAddin.Core.Settings.Preferences.Current = _settings.UserPreferences;
        VisualRevitAddin.Core.Settings.PluginFlags.Current = _settings.PluginFeatureFlags;
    }

    /// <summary>Auto shows the consoles only while a debugger is attached.</summary>
    public bool IsConsoleVisible => ShowConsole switch
    {
        ShowConsoleMode.On => true,
        ShowConsoleMode.Off => false,
        _ => Debugger.IsAttached
    };

    /// <summary>
    /// Each of these reads the settings at access time, so a value changed by Update shows on the
    /// next read with no notification.
    /// </summary>
    public ShowConsoleMode ShowConsole => Preferences.ShowConsole;
    public bool ShowBridgeManager => PluginFlags.BridgeManager;
    public bool ShowRevitPlugin => ApplicationFlags.ShowRevitPlugin;
    public bool ShowSceneSelector => ApplicationFlags.ShowSceneSelector;
    public bool ShowCalculationDisplay => ApplicationFlags.ShowCalculationDisplay;
    public bool ShowFloorPlansAssistant => ApplicationFlags.ShowFloorPlansAssistant;
    public bool ShowLog => PluginFlags.ShowLog;
    public bool ShowProjectPage => PluginFlags.ShowProjectPage;
    public bool ShowAccount => PluginFlags.ShowAccount;
    public bool UseRevitScene => Preferences.UseRevitScene;
    public bool UseTypeMarkForLuminaireLabels => Preferences.UseTypeMarkForLuminaireLabels;
    public double DefaultPowerFactor => Preferences.DefaultPowerFactor;
    public bool AddElectricalConnector => Preferences.AddElectricalConnector;
    public int? DefaultVoltage => Preferences.DefaultVoltage;
    public bool HideDemolished => Preferences.HideDemolished;
    public bool ShowLevelsRoomsPage => PluginFlags.ShowLevelsRoomsPage;
    public bool ShowVisibilityPage => PluginFlags.ShowVisibilityPage;
    public bool ShowMaterialsPage => PluginFlags.ShowMaterialsPage;
    public bool ShowLightsPage => PluginFlags.ShowLightsPage;
    public bool ShowAnalysisResultsPage => PluginFlags.ShowAnalysisResultsPage;
    public bool ShowGuidedViewPage => PluginFlags.ShowGuidedViewPage;
    public bool ShowGuidedDesignAreaPage => PluginFlags.ShowGuidedDesignAreaPage;
    public bool ShowGuidedRecommendationsPage => PluginFlags.ShowGuidedRecommendationsPage;
    public bool ShowGuidedLightsPage => PluginFlags.ShowGuidedLightsPage;
    public bool ShowGuidedResultsPage => PluginFlags.ShowGuidedResultsPage;

    /// <summary>
    /// Each setter edits one field and then saves the whole settings file, e.g. ApplyShowLog(true)
    /// sets PluginFeatureFlags.ShowLog, writes the file and republishes.
    /// </summary>
    public void ApplyShowConsole(ShowConsoleMode value) => Update(s => s.UserPreferences.ShowConsole = value);
    public void ApplyShowBridgeManager(bool value) => Update(s => s.PluginFeatureFlags.BridgeManager = value);
    public void ApplyShowRevitPlugin(bool value) => Update(s => s.ApplicationFeatureFlags.ShowRevitPlugin = value);
    public void ApplyShowSceneSelector(bool value) => Update(s => s.ApplicationFeatureFlags.ShowSceneSelector = value);
    public void ApplyShowCalculationDisplay(bool value) => Update(s => s.ApplicationFeatureFlags.ShowCalculationDisplay = value);
    public void ApplyShowFloorPlansAssistant(bool value) => Update(s => s.ApplicationFeatureFlags.ShowFloorPlansAssistant = value);
    public void ApplyShowLog(bool value) => Update(s => s.PluginFeatureFlags.ShowLog = value);
    public void ApplyShowProjectPage(bool value) => Update(s => s.PluginFeatureFlags.ShowProjectPage = value);
    public void ApplyShowAccount(bool value) => Update(s => s.PluginFeatureFlags.ShowAccount = value);
    /// <summary>
    /// No UsePhasing getter sits here; the value is read back through Preferences.UsePhasing.
    /// </summary>
    public void ApplyUsePhasing(bool value) => Update(s => s.UserPreferences.UsePhasing = value);
    public void ApplyUseRevitScene(bool value) => Update(s => s.UserPreferences.UseRevitScene = value);
    public void ApplyUseTypeMarkForLuminaireLabels(bool value) => Update(s => s.UserPreferences.UseTypeMarkForLuminaireLabels = value);
    public void ApplyDefaultPowerFactor(double value) => Update(s => s.UserPreferences.DefaultPowerFactor = value);
    public void ApplyAddElectricalConnector(bool value) => Update(s => s.UserPreferences.AddElectricalConnector = value);
    public void ApplyDefaultVoltage(int? value) => Update(s => s.UserPreferences.DefaultVoltage = value);
    public void ApplyHideDemolished(bool value) => Update(s => s.UserPreferences.HideDemolished = value);
    public void ApplyShowLevelsRoomsPage(bool value) => Update(s => s.PluginFeatureFlags.ShowLevelsRoomsPage = value);
    public void ApplyShowVisibilityPage(bool value) => Update(s => s.PluginFeatureFlags.ShowVisibilityPage = value);
    public void ApplyShowMaterialsPage(bool value) => Update(s => s.PluginFeatureFlags.ShowMaterialsPage = value);
    public void ApplyShowLightsPage(bool value) => Update(s => s.PluginFeatureFlags.ShowLightsPage = value);
    public void ApplyShowAnalysisResultsPage(bool value) => Update(s => s.PluginFeatureFlags.ShowAnalysisResultsPage = value);
    public void ApplyShowGuidedViewPage(bool value) => Update(s => s.PluginFeatureFlags.ShowGuidedViewPage = value);
    public void ApplyShowGuidedDesignAreaPage(bool value) => Update(s => s.PluginFeatureFlags.ShowGuidedDesignAreaPage = value);
    public void ApplyShowGuidedRecommendationsPage(bool value) => Update(s => s.PluginFeatureFlags.ShowGuidedRecommendationsPage = value);
    public void ApplyShowGuidedLightsPage(bool value) => Update(s => s.PluginFeatureFlags.ShowGuidedLightsPage = value);
    public void ApplyShowGuidedResultsPage(bool value) => Update(s => s.PluginFeatureFlags.ShowGuidedResultsPage = value);

    /// <summary>
    /// The given dictionary is stored itself, not copied, so the caller's later edits change the
    /// in-memory settings without a save.
    /// </summary>
    public void SaveCustomRecommendationModes(Dictionary<string, string> modes) =>
        Update(s => s.UserPreferences.CustomRecommendationModes = modes);

    /// <summary>
    /// Memory only: these flags start false with each new service and are never written to the
    /// settings file.
    /// </summary>
    public bool MockExportError { get; private set; }
    public bool MockImportError { get; private set; }
    public void SetMockExportError(bool value) => MockExportError = value;
    public void SetMockImportError(bool value) => MockImportError = value;
}
