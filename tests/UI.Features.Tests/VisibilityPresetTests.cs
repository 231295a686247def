using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.ViewModels;
using Xunit;
using Modes = UI.VisualLighting.Features.Project.Application.VisibilityPresetMatcher.CategoryModes;

namespace UI.Features.Tests;

public class VisibilityPresetTests
{
    [Fact]
    public void Live_settings_equal_to_the_recommendations_match_that_preset()
    {
        var categories = new[]
        {
            new Modes(VisibilityMode.Off, VisibilityMode.On, VisibilityMode.Off),
            new Modes(VisibilityMode.Simplify, VisibilityMode.On, VisibilityMode.Simplify)
        };
        Assert.Equal(PresetMatch.Recommendations, VisibilityPresetMatcher.Match(categories));
    }

    [Fact]
    public void Current_wins_when_both_presets_match_and_a_mix_is_custom()
    {
        Assert.Equal(PresetMatch.Current, VisibilityPresetMatcher.Match(new[]
        {
            new Modes(VisibilityMode.On, VisibilityMode.On, VisibilityMode.On)
        }));
        Assert.Equal(PresetMatch.Custom, VisibilityPresetMatcher.Match(new[]
        {
            new Modes(VisibilityMode.Off, VisibilityMode.On, VisibilityMode.Off),
            new Modes(VisibilityMode.BlockingOnly, VisibilityMode.On, VisibilityMode.Simplify)
        }));
    }
}
