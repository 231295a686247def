namespace UICore.Tutorial;

/// <summary>Where a tutorial callout sits against its anchor.</summary>
public enum TutorialCalloutSide
{
    Auto,
    Left,
    Right,
    Bottom
}
