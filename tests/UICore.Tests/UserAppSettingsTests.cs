/*
 * Checks UserAppSettings in three ways. A fully populated instance is written to a temporary file
 * with System.Text.Json and read back, and must keep its scalars, nested mini-map settings,
 * dictionaries, lists and hot keys. AddSearchHistory must keep a capped, newest-first list with no
 * case-insensitive repeats, and must ignore blank terms. GetProjectSettings must copy the user
 * defaults into a new project's settings. Each test builds its own settings object, so the tests
 * share no state. Only the first test touches disk, and it removes its file in a finally block
 * even when an assertion fails.
 */
using System.Text.Json;
using UICore;
using UICore.Events;
using Xunit;

namespace UICore.Tests;

public class UserAppSettingsTests
{
    // The designer saves and loads its settings file with System.Text.Json (App.SaveSettings / LoadSettings).
    [Fact]
    public void SettingsSavedAsJsonLoadBackTheSame()
    {
        // The initializer sets one property of each kind the file has to carry: bool, int, double,
        // float, string, and a nested object holding an enum and a float.
        var settings = new UserAppSettings
        {
            ThemeIsDark = true,
            WindowWidth = 1280,
            LeftPanelWidth = 320.5,
            DefaultLLF = 0.8f,
            DefaultGridDecimals = 2,
            HasSeenTutorial = true,
            LastIesFolder = @"C:\ies\a.ies",
            MiniMap = new MiniMapSettings { ShowMiniMap = true, Position = MiniMapSettings.MiniMapPosition.BottomLeft, MiniMapScale = 0.3f },
        };
        // Dictionary values are DateTime keyed by folder path, so the round trip also checks that
        // a date-time value and a path-shaped key survive serialization.
        settings.LocalIesFolders[@"C:\ies"] = new DateTime(2026, 1, 2, 3, 4, 5);
        settings.CmdFilePaths["importdwg"] = @"C:\plans\floor.dwg";
        settings.FavoriteColors.Add("#FF8800");
        settings.AddSearchHistory("troffer");
        // The hot key is asserted later through its ToString, which must render "Ctrl+Z" from
        // CtrlPressed plus Key.
        settings.HotKeys.Add(new DomainLogic.Services.HotKey { CommandName = "undo", Key = "Z", CtrlPressed = true });

        // The "N" format gives a hyphen-free GUID, so each run gets its own file name in the
        // shared temp folder.
        var path = Path.Combine(Path.GetTempPath(), $"DesignerSettings-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            // Reads back with default options: indentation only changes the layout of the written
            // text, not what it deserializes to.
            var loaded = JsonSerializer.Deserialize<UserAppSettings>(File.ReadAllText(path));

            Assert.True(loaded.ThemeIsDark);
            Assert.Equal(1280, loaded.WindowWidth);
            Assert.Equal(320.5, loaded.LeftPanelWidth);
            Assert.Equal(0.8f, loaded.DefaultLLF);
            Assert.Equal(2, loaded.DefaultGridDecimals);
            Assert.True(loaded.HasSeenTutorial);
            Assert.Equal(@"C:\ies\a.ies", loaded.LastIesFolder);
            Assert.Equal(MiniMapSettings.MiniMapPosition.BottomLeft, loaded.MiniMap.Position);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), loaded.LocalIesFolders[@"C:\ies"]);
            Assert.Equal(@"C:\plans\floor.dwg", loaded.CmdFilePaths["importdwg"]);
            Assert.Equal(["#FF8800"], loaded.FavoriteColors);
            Assert.Equal(["troffer"], loaded.SearchHistory);
            var hotKey = Assert.Single(loaded.HotKeys);
            Assert.Equal(("undo", "Ctrl+Z"), (hotKey.CommandName, hotKey.ToString()));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void SearchHistoryKeepsTheNewestTenWithoutRepeats()
    {
        var settings = new UserAppSettings();
        // Twelve terms with a cap of ten leave term12 through term3, newest first, so term1 and
        // term2 are pushed out.
        for (var i = 1; i <= 12; i++)
            settings.AddSearchHistory($"term{i}");
        // An upper-case repeat of term5 removes the existing "term5" and goes to the front, and
        // the count stays at ten.
        settings.AddSearchHistory("TERM5");
        // If the whitespace-only term were stored it would be first in the list, so the "TERM5"
        // check at index 0 also shows that blank input is ignored.
        settings.AddSearchHistory("  ");

        Assert.Equal(10, settings.SearchHistory.Count);
        Assert.Equal("TERM5", settings.SearchHistory[0]);
        Assert.Equal("term12", settings.SearchHistory[1]);
        Assert.DoesNotContain("term5", settings.SearchHistory);
        Assert.DoesNotContain("term2", settings.SearchHistory);
    }

    [Fact]
    public void NewProjectSettingsTakeTheUserDefaults()
    {
        // The user-side names differ from the project-side names (DefaultGridDecimals becomes
        // GridDecimalPlaces, ShowLuminaireLabels becomes LuminaireLabels), so each assertion
        // checks one mapping.
        var settings = new UserAppSettings { DefaultLLF = 0.85f, DefaultGridDecimals = 3, ShowLuminaireLabels = true };

        var project = settings.GetProjectSettings();

        Assert.Equal(0.85f, project.DefaultLLF);
        Assert.Equal(3, project.GridDecimalPlaces);
        Assert.True(project.LuminaireLabels);
    }
}
