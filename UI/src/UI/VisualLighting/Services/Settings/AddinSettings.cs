using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

// The add-in's saved settings (preferences and feature flags). Namespace as the callers import it;
// the file sits with the appearance service that reads and writes it.
namespace VisualRevitAddin.Core.Settings
{
    /// <summary>When the bridge and engine console windows show.</summary>
    public enum ShowConsoleMode
    {
        Auto = 0,
        On = 1,
        Off = 2
    }

    /// <summary>The user's preferences, saved with the add-in's settings.</summary>
    public sealed class UserPreferences
    {
        public string Theme { get; set; } = "Revit";
        public string Background { get; set; } = "None";
        public string AccentColor { get; set; } = "Blue";
        public ShowConsoleMode ShowConsole { get; set; } = ShowConsoleMode.Auto;
        public bool UsePhasing { get; set; }
        public bool UseRevitScene { get; set; }
        public bool UseTypeMarkForLuminaireLabels { get; set; }
        public double DefaultPowerFactor { get; set; } = 0.95;
        public bool AddElectricalConnector { get; set; } = true;
        public int? DefaultVoltage { get; set; }
        public bool HideDemolished { get; set; }
        public bool HideGenericPhotometry { get; set; }
        public bool SuppressSiblingHidePrompt { get; set; }
        public Dictionary<string, string> CustomRecommendationModes { get; set; } = new();
    }

    /// <summary>Which of the add-in's pages and tools show.</summary>
    public sealed class PluginFeatureFlags
    {
        public bool BridgeManager { get; set; }
        public bool ShowLog { get; set; }
        public bool ShowProjectPage { get; set; } = true;
        public bool ShowAccount { get; set; } = true;
        public bool ShowLevelsRoomsPage { get; set; } = true;
        public bool ShowVisibilityPage { get; set; }
        public bool ShowMaterialsPage { get; set; }
        public bool ShowLightsPage { get; set; } = true;
        public bool ShowAnalysisResultsPage { get; set; } = true;
        public bool ShowGuidedViewPage { get; set; } = true;
        public bool ShowGuidedDesignAreaPage { get; set; } = true;
        public bool ShowGuidedRecommendationsPage { get; set; }
        public bool ShowGuidedLightsPage { get; set; } = true;
        public bool ShowGuidedResultsPage { get; set; } = true;
        public bool ParameterMultilineTrace { get; set; }
    }

    /// <summary>Which host ribbon entries show.</summary>
    public sealed class ApplicationFeatureFlags
    {
        public bool ShowRevitPlugin { get; set; } = true;
        public bool ShowSceneSelector { get; set; } = true;
        public bool ShowCalculationDisplay { get; set; } = true;
        public bool ShowFloorPlansAssistant { get; set; }
    }

    /// <summary>
    /// Everything the add-in saves between sessions, as one JSON file. Defaults are the values
    /// Settings' Reset restores.
    /// </summary>
    public sealed class AddinSettings
    {
        public UserPreferences UserPreferences { get; set; } = new();
        public PluginFeatureFlags PluginFeatureFlags { get; set; } = new();
        public ApplicationFeatureFlags ApplicationFeatureFlags { get; set; } = new();

        /// <summary>
        /// "&lt;LocalApplicationData&gt;/ZalviRen/Visual Lighting/3.0/Revit Addin/settings.json".
        /// </summary>
        public static string DefaultPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalviRen", "Visual Lighting", "3.0", "Revit Addin", "settings.json");

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>A missing or unreadable file gives the defaults.</summary>
        public static AddinSettings Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return Normalize(JsonSerializer.Deserialize<AddinSettings>(File.ReadAllText(path), JsonOptions));
            }
            catch (JsonException)
            {
            }
            catch (IOException)
            {
            }

            return new AddinSettings();
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
        }

        private static AddinSettings Normalize(AddinSettings? settings)
        {
            settings ??= new AddinSettings();
            settings.UserPreferences ??= new UserPreferences();
            settings.PluginFeatureFlags ??= new PluginFeatureFlags();
            settings.ApplicationFeatureFlags ??= new ApplicationFeatureFlags();
            return settings;
        }
    }

    /// <summary>The preferences of the running add-in (set by the appearance service when it loads them).</summary>
    public static class Preferences
    {
        public static UserPreferences Current { get; set; } = new();
    }

    /// <summary>The page flags of the running add-in (set by the appearance service when it loads them).</summary>
    public static class PluginFlags
    {
        public static PluginFeatureFlags Current { get; set; } = new();
    }
}
