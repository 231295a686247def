/*
 * Wrappers implement this to return the domain entity they edit.
 */
namespace UIToolbars.PropertyPanels.EntityWrappers;

internal partial interface IEntityWrap
{
    DomainData.Entity.IEntity GetEntity( DomainData.Project.IProjectData data );
}
