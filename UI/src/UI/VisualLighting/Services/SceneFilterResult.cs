using System.Collections.Generic;

namespace UI.VisualLighting.Services;

/// <summary>The fixture types a scene selection shows.</summary>
public sealed record SceneFilterResult(IReadOnlySet<long> VisibleTypeIds);
