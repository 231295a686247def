using System.Collections.Generic;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>One change of <see cref="BoundsChangeKind"/> with the objects it applies to (a swap carries the two lists).</summary>
    public sealed record PendingBoundsChange(BoundsChangeKind Kind, IReadOnlyList<object> Items);
}
