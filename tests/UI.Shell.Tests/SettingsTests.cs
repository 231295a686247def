using UI.VisualLighting.Services;
using VisualRevitAddin.Core.Settings;

namespace UI.Shell.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_changed_through_the_appearance_service_are_read_back_by_the_next_session()
    {
        var path = Path.Combine(Path.GetTempPath(), "ui-part2-" + Guid.NewGuid().ToString("N"), "settings.json");
        try
        {
            var first = new AppearanceService(path);
            first.ApplyShowLog(true);
            first.ApplyDefaultVoltage(277);
            first.ApplyShowConsole(ShowConsoleMode.On);
            first.Update(s => s.UserPreferences.HideGenericPhotometry = true);

            var next = new AppearanceService(path);

            Assert.True(next.ShowLog);
            Assert.Equal(277, next.DefaultVoltage);
            Assert.Equal(ShowConsoleMode.On, next.ShowConsole);
            Assert.True(next.IsConsoleVisible);
            Assert.True(next.Preferences.HideGenericPhotometry);
            Assert.Same(next.Preferences, Preferences.Current);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public void A_missing_or_unreadable_settings_file_gives_the_defaults()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ui-part2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var broken = Path.Combine(dir, "settings.json");
            File.WriteAllText(broken, "{ not json");

            foreach (var service in new[] { new AppearanceService(Path.Combine(dir, "none.json")), new AppearanceService(broken) })
            {
                Assert.True(service.ShowProjectPage);
                Assert.True(service.ShowAccount);
                Assert.False(service.ShowBridgeManager);
                Assert.Equal(0.95, service.DefaultPowerFactor);
                Assert.Null(service.DefaultVoltage);
            }
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
