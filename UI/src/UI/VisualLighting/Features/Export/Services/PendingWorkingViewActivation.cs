namespace UI.VisualLighting.Features.Export.Services;

/// <summary>A working view newer than the saved analysis view, waiting to become the session's working view.</summary>
public sealed record PendingWorkingViewActivation(long ViewId, long SourceViewId, int SavedVersionNumber);
