namespace UICore;

/// <summary>
/// Switches read across the designer. The set is chosen once at start-up: Developer turns on the
/// debugging aids, Standard is what users get.
/// </summary>
public static class FeatureFlags
{
    public enum FeatureSets
    {
        Standard,
        Developer
    }

    public static bool Debug { get; private set; }
    public static bool UseInSqlite { get; private set; }
    public static bool Import { get; private set; }
    public static bool ProductRecommendations { get; private set; }
    public static bool ShowRevitProjectInfo { get; private set; }

    public static void SetFeatureSet(FeatureSets set)
    {
        var developer = set == FeatureSets.Developer;
        Debug = developer;
        Import = developer;
        ProductRecommendations = developer;
        ShowRevitProjectInfo = developer;
        // Both sets keep the project in SQLite, where start-up looks for an autosave to recover.
        UseInSqlite = true;
    }
}
