namespace UI.VisualLighting.Services;

/// <summary>Texts of the levels/rooms bounds update.</summary>
public static class LevelsUpdateService
{
    /// <summary>Shown when the selected rooms' boundaries cannot be resolved into a section box.</summary>
    public const string RoomBoundaryWarning = "The boundaries of the selected rooms could not be resolved; the section box was left unchanged.";
}
