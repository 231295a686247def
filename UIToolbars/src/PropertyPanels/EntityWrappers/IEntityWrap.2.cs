/*
 * Lets a wrapper get the entity it stands for from project data.
 */
using DomainData.Entity;
using DomainData.Project;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    internal interface IEntityWrap
    {
        IEntity GetEntity(IProjectData data);
    }
}
