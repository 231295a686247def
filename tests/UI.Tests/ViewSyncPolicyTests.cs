using Revit.Utilities.Visual;

namespace UI.Tests;

public sealed class ViewSyncPolicyTests
{
    /// <summary>A user's own view takes the document's scenes only where the setting allows it and it is not placed on a sheet.</summary>
    [Fact]
    public void RevitSourceView_FollowsTheSettingAndSheetPlacement()
    {
        Assert.Equal(ViewSceneRole.DocumentScenes, ViewSyncPolicy.Resolve(VisualLightingViewKind.RevitSource, true, ViewSceneConsent.Unspecified, false));
        Assert.Equal(ViewSceneRole.RevitOnly, ViewSyncPolicy.Resolve(VisualLightingViewKind.RevitSource, false, ViewSceneConsent.Unspecified, false));
        Assert.Equal(ViewSceneRole.RevitOnly, ViewSyncPolicy.Resolve(VisualLightingViewKind.RevitSource, true, ViewSceneConsent.Unspecified, true));
        Assert.Equal(ViewSceneRole.DocumentScenes, ViewSyncPolicy.Resolve(VisualLightingViewKind.WorkingView, false, ViewSceneConsent.Unspecified, true));
    }
}
