using DomainData.Entity;
using DomainData.Project;
using Infrastructure.Persistance;

namespace Infrastructure.IO
{
    /// <summary>
    /// Open and Save of IFileSave: the project's entities go to one file as a single protobuf
    /// change that adds them all, in the same schema the undo history uses.
    /// </summary>
    partial class ProjectFileMemory
    {
        /// <summary>
        /// The file given to the last Open; Save writes back to it.
        /// </summary>
        string path;

        /// <summary>
        /// Empties the in-memory project and loads the file into it. A file that does not exist
        /// yet leaves the project empty, so Save can create it.
        /// </summary>
        public IProjectData Open(string path)
        {
            this.path = path;
            project.ResetDatabase();

            if (File.Exists(path))
            {
                var stored = MockSerializer.ToObject<EntityChange>(File.ReadAllBytes(path));
                // Loading is not an edit the user can undo, and watchers do not rewrite saved data.
                var load = new EntityChange("Open") { IsUndoable = false, ApplyChangeWatchers = false };
                load.TrackAdded(stored.GetAdded());
                project.CommitChange(load);
            }

            return project;
        }

        /// <summary>
        /// Writes every entity of the project to the file last opened. False when no file has been
        /// opened yet.
        /// </summary>
        public bool Save(IProjectData project)
        {
            if (path == null)
                return false;

            var all = new EntityChange("Save");
            all.TrackAdded(project.GetEntityType<BaseEntity>().Cast<IEntity>().ToList());
            File.WriteAllBytes(path, MockSerializer.ToBytes(all));
            return true;
        }
    }
}
