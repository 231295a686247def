/*
 * Exposes one synchronous Load call for scene luminaires.
 */
namespace UI.VisualLighting.Features.Project.Interfaces
{
    public interface IProjectSceneLuminaireContext
    {
        void Load();
    }
}
