using System.Collections.Generic;
using Autodesk.Revit.DB.Architecture;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Services.Analysis;

/// <summary>
/// What a finished bounds binding hands back to the page: the room candidates it cached (null or
/// empty when it cached none) and the lighting-fixture rows for the new bounds (null when unchanged).
/// </summary>
public sealed class BindingCompleteResult
{
    public List<Room>? CachedRoomCandidates { get; init; }

    public List<LightingFixtureItem>? FixtureItems { get; init; }
}
