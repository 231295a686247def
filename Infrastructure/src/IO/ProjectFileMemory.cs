/*
 * Holds the in-memory project passed to its constructor, for use by the rest of this IFileSave
 * class.
 */
using DomainData.Project;
using Infrastructure.Persistance;

namespace Infrastructure.IO
{
    partial class ProjectFileMemory : IFileSave
    {
        readonly InMemory project;

        public ProjectFileMemory(InMemory project)
        {
            this.project = project;
        }
    }
}
