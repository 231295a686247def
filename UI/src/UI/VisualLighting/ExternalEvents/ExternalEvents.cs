namespace UI.VisualLighting.ExternalEvents;

/// <summary>The add-in's shared external events.</summary>
public static class ExternalEvents
{
    /// <summary>Hides and shows lighting fixtures in the view for the project page's schedule (latest request wins).</summary>
    public static LatestWorkExternalEvent FixtureVisibilityHide { get; } = new("FixtureVisibilityHide");
}
