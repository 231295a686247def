namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// Whether a Visual® Lighting session owns the host's working view, and the document save its
/// views belong to: the add-in keeps its window from taking focus back while the session runs.
/// </summary>
public static class WindowActivationGuard
{
    private static readonly object Gate = new();

    public static bool IsVisualLightingSessionActive { get; private set; }

    /// <summary>The document save the session's working view was made in; null when none.</summary>
    public static int? VisualLightingSaveVersion { get; private set; }

    /// <summary>The document save the page started from; null when not known.</summary>
    public static int? BaselineDocumentVersion { get; private set; }

    public static void SetVisualLightingSessionActive(bool active)
    {
        lock (Gate) IsVisualLightingSessionActive = active;
    }

    public static void SetVisualLightingSaveVersion(int version)
    {
        lock (Gate) VisualLightingSaveVersion = version;
    }

    /// <summary>No session: the flags go back to their start, with the document save to compare against.</summary>
    public static void ResetToInitialState(int? documentVersion = null)
    {
        lock (Gate)
        {
            IsVisualLightingSessionActive = false;
            VisualLightingSaveVersion = null;
            BaselineDocumentVersion = documentVersion;
        }
    }
}
