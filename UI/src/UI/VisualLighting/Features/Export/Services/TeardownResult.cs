namespace UI.VisualLighting.Features.Export.Services;

/// <summary>How the forced clean-up of a working view ended.</summary>
public enum TeardownResult
{
    /// <summary>The view was deleted.</summary>
    Cleaned,
    /// <summary>The view is still shown; its deletion is queued.</summary>
    OrphanScheduled,
    /// <summary>The view no longer exists.</summary>
    NotFound,
    /// <summary>No document is open.</summary>
    NoDocument,
}
