namespace UI.VisualLighting.Services;

/// <summary>A level inside the isolated section box, with the box's bottom and top measured from it (feet).</summary>
public sealed record ViewSectionBoxElevationModel(string LevelName, double LevelElevation, double BelowLevel, double AboveLevel);
