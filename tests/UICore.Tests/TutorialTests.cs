using UICore.Tutorial;
using Xunit;

namespace UICore.Tests;

public class TutorialTests
{
    [Fact]
    public void DesignerTourOpensCenteredThenPointsAtAnchors()
    {
        var tour = TutorialSteps.DesignerTour;

        Assert.Equal(8, tour.Count);
        Assert.True(tour[0].IsCentered);
        Assert.All(tour.Skip(1), step => Assert.False(step.IsCentered));
        Assert.Equal(TutorialCalloutSide.Auto, tour[0].CalloutSide);
        Assert.Equal(TutorialCalloutSide.Left, tour.Single(s => s.AnchorKey == "CameraSettings").CalloutSide);
    }

    // A tab's panel registers its anchor under the tab's navigation target, so a step that
    // switches to a tab points at that same key.
    [Fact]
    public void StepsThatSwitchTabsPointAtTheTabTheyOpen()
    {
        foreach (var step in TutorialSteps.DesignerTour.Where(s => s.AnchorKey != null && (s.LeftTabTarget ?? s.RightTabTarget) != null))
        {
            if (step.AnchorKey is "Revit" or "Calculate") continue; // buttons shown with their tab behind them
            Assert.Equal(step.LeftTabTarget ?? step.RightTabTarget, step.AnchorKey);
        }
    }

    // The Calculate button sits in the right panel's tab registered under "CalcPanel"; step 4 leaves
    // the Camera tab open, which hides it.
    [Fact]
    public void CalculateStepOpensTheTabHoldingItsButton()
    {
        Assert.Equal("CalcPanel", TutorialSteps.DesignerTour.Single(s => s.AnchorKey == "Calculate").RightTabTarget);
    }
}
