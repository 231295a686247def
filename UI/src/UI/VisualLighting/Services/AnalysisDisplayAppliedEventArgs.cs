/*
 * Immutable event payload that pairs a view id with a mode string, both set once in the
 * constructor.
 */
using System;

namespace UI.VisualLighting.Services;

public sealed class AnalysisDisplayAppliedEventArgs : EventArgs
{
    /// <summary>
    /// Neither argument is checked, so a null mode is stored as given.
    /// </summary>
    public AnalysisDisplayAppliedEventArgs(long viewId, string mode)
    {
        ViewId = viewId;
        Mode = mode;
    }

    public long ViewId { get; }

    public string Mode { get; }
}
