/*
 * Records whether one fixture-load pass was committed or aborted.
 */
namespace UI.VisualLighting.Features.Project.Application
{
    internal enum FixtureLoadIterationOutcome
    {
        Committed = 0,
        Aborted = 1
    }
}
