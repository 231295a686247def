using System;
using System.Collections.Generic;
using VisualRevitAddin.Core.Settings;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The add-in's appearance and saved settings: theme, backdrop and accent, the page and ribbon
/// flags, and the user's preferences. Every Apply/Update saves at once.
/// </summary>
public interface IAppearanceService
{
    ThemeOption CurrentTheme { get; }
    WindowBackdropType CurrentBackground { get; }
    string CurrentAccentColor { get; }

    void ApplyTheme(ThemeOption theme);
    void ApplyBackground(WindowBackdropType background);
    void ApplyAccentColor(string accentColor);

    /// <summary>The saved preferences (read only; change them through <see cref="Update"/>).</summary>
    UserPreferences Preferences { get; }
    PluginFeatureFlags PluginFlags { get; }
    ApplicationFeatureFlags ApplicationFlags { get; }

    /// <summary>Changes the settings and saves them.</summary>
    void Update(Action<AddinSettings> change);

    /// <summary>True when the bridge and engine should open their console windows.</summary>
    bool IsConsoleVisible { get; }

    ShowConsoleMode ShowConsole { get; }
    bool ShowBridgeManager { get; }
    bool ShowRevitPlugin { get; }
    bool ShowSceneSelector { get; }
    bool ShowCalculationDisplay { get; }
    bool ShowFloorPlansAssistant { get; }
    bool ShowLog { get; }
    bool ShowProjectPage { get; }
    bool ShowAccount { get; }
    bool UseRevitScene { get; }
    bool UseTypeMarkForLuminaireLabels { get; }
    double DefaultPowerFactor { get; }
    bool AddElectricalConnector { get; }
    int? DefaultVoltage { get; }
    bool HideDemolished { get; }
    bool ShowLevelsRoomsPage { get; }
    bool ShowVisibilityPage { get; }
    bool ShowMaterialsPage { get; }
    bool ShowLightsPage { get; }
    bool ShowAnalysisResultsPage { get; }
    bool ShowGuidedViewPage { get; }
    bool ShowGuidedDesignAreaPage { get; }
    bool ShowGuidedRecommendationsPage { get; }
    bool ShowGuidedLightsPage { get; }
    bool ShowGuidedResultsPage { get; }

    void ApplyShowConsole(ShowConsoleMode value);
    void ApplyShowBridgeManager(bool value);
    void ApplyShowRevitPlugin(bool value);
    void ApplyShowSceneSelector(bool value);
    void ApplyShowCalculationDisplay(bool value);
    void ApplyShowFloorPlansAssistant(bool value);
    void ApplyShowLog(bool value);
    void ApplyShowProjectPage(bool value);
    void ApplyShowAccount(bool value);
    void ApplyUsePhasing(bool value);
    void ApplyUseRevitScene(bool value);
    void ApplyUseTypeMarkForLuminaireLabels(bool value);
    void ApplyDefaultPowerFactor(double value);
    void ApplyAddElectricalConnector(bool value);
    void ApplyDefaultVoltage(int? value);
    void ApplyHideDemolished(bool value);
    void ApplyShowLevelsRoomsPage(bool value);
    void ApplyShowVisibilityPage(bool value);
    void ApplyShowMaterialsPage(bool value);
    void ApplyShowLightsPage(bool value);
    void ApplyShowAnalysisResultsPage(bool value);
    void ApplyShowGuidedViewPage(bool value);
    void ApplyShowGuidedDesignAreaPage(bool value);
    void ApplyShowGuidedRecommendationsPage(bool value);
    void ApplyShowGuidedLightsPage(bool value);
    void ApplyShowGuidedResultsPage(bool value);

    void SaveCustomRecommendationModes(Dictionary<string, string> modes);

    /// <summary>Debug switches that make the next export or import fail on purpose (not saved).</summary>
    bool MockExportError { get; }
    bool MockImportError { get; }
    void SetMockExportError(bool value);
    void SetMockImportError(bool value);
}
