/*
 * Read-only flags that tell which project section is showing and whether the guided workflow is
 * active.
 */
namespace UI.VisualLighting.Features.Project.Application
{
    internal interface IProjectSectionContext
    {
        bool IsCalculationResultsSection { get; }

        bool IsLevelsRoomsTreeSection { get; }

        bool IsLightingFixtureSection { get; }

        bool IsFloorPlansSection { get; }

        bool IsGuidedWorkflowActive { get; }
    }
}
