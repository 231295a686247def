using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services.Analysis;

/// <summary>
/// What the differential work-plane profile needs to be worked out later, away from the view
/// model: whether it is on, the grid's rows and control type, the owner's functions that build a
/// space's distribution request, resolve the lighting of a grid work plane and normalise a
/// space's identity, and the function that lists a view's lights.
/// </summary>
public sealed record DifferentialProfileContext(
    bool Enabled,
    int Rows,
    string GridControlType,
    Delegate BuildSpaceDistributionRequest,
    Delegate ResolveLightingForGridWorkplane,
    Delegate NormalizeSpaceIdentity)
{
    public Func<ElementId, IReadOnlyList<FamilyInstance?>>? ResolveLightsForView { get; init; }
}
