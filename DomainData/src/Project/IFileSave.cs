/*
 * Opens project data from a path and saves it, returning a success flag.
 */
namespace DomainData.Project
{
	public interface IFileSave
	{
		public IProjectData Open(string path);
		public bool Save(IProjectData project);
	}
}
