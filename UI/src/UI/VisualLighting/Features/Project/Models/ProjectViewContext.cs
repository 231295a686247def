using System;

namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>A Project view context: the host view a designer chose to work in, under a stable id.</summary>
    public sealed record ProjectViewContext(Guid Guid, long ViewId, string Name);
}
