namespace UICore.Tutorial;

/// <summary>A single tutorial step: anchor key, title and description, and optional callout side.</summary>
public class TutorialStep
{
    /// <summary>
    /// Tab and view targets are applied when the step activates; a null leaves that area unchanged.
    /// </summary>
    public TutorialStep(string? anchorKey, string title, string description,
        TutorialCalloutSide calloutSide = TutorialCalloutSide.Auto,
        string? leftTabTarget = null, string? rightTabTarget = null,
        string? mainViewTarget = null)
    {
        // A null anchor key makes the step centered, as IsCentered reports.
        AnchorKey = anchorKey;
        Title = title;
        Description = description;
        // Auto is the default placement unless a step names a side.
        CalloutSide = calloutSide;
        LeftTabTarget = leftTabTarget;
        RightTabTarget = rightTabTarget;
        MainViewTarget = mainViewTarget;
    }

    /// <summary>Anchor key to highlight. Null centers the callout with no cut-out.</summary>
    public string? AnchorKey { get; }

    /// <summary>Callout title text.</summary>
    public string Title { get; }

    /// <summary>Callout description text.</summary>
    public string Description { get; }

    /// <summary>Preferred callout placement relative to the anchor.</summary>
    public TutorialCalloutSide CalloutSide { get; }

    /// <summary>Left tab name to switch to when this step activates, or null for no change.</summary>
    public string? LeftTabTarget { get; }

    /// <summary>Right tab name to switch to when this step activates, or null for no change.</summary>
    public string? RightTabTarget { get; }

    /// <summary>Main view to switch to when this step activates, or null for no change.</summary>
    public string? MainViewTarget { get; }

    /// <summary>True when there is no anchor to point at — the callout sits dead center with no cut-out.</summary>
    public bool IsCentered => AnchorKey is null;
}
