/*
 * Says whether settings match the current preset, the recommendations, or neither.
 */
namespace UI.VisualLighting.Features.Project.Application
{
    internal enum PresetMatch
    {
        Current = 0,
        Recommendations = 1,
        Custom = 2
    }
}
