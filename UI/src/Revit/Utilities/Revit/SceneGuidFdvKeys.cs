namespace Revit.Utilities.Revit;

/// <summary>Names of the scene view settings (see <see cref="ViewFdvSettingExtensions"/>).</summary>
public static class SceneGuidFdvKeys
{
    /// <summary>The scene shown in a working view.</summary>
    public const string WorkingViewSceneGuid = "WorkingViewSceneGuid";
}
