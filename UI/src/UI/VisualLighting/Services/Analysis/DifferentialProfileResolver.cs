/*
 * Builds a differential profile context from its parts, turning a null grid control type into an
 * empty string; ResolveLightsForView stays unset.
 */
using System;

namespace UI.VisualLighting.Services.Analysis;

/// <summary>Builds the <see cref="DifferentialProfileContext"/> of a zone analysis.</summary>
public static class DifferentialProfileResolver
{
    /// <summary>
    /// The three delegates are stored as given, with no null check.
    /// </summary>
    public static DifferentialProfileContext CreateContext(
        bool enabled,
        int rows,
        string gridControlType,
        Delegate buildSpaceDistributionRequest,
        Delegate resolveLightingForGridWorkplane,
        Delegate normalizeSpaceIdentity)
        => new(enabled, rows, gridControlType ?? string.Empty,
            buildSpaceDistributionRequest, resolveLightingForGridWorkplane, normalizeSpaceIdentity);
}
