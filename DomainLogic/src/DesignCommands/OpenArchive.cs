/*
 * Replaces the drawing's content with a saved archive. Start asks for a file, then FileSelected
 * removes the drawing's current entities and sends the file path to the designer bridge. Loading
 * happens through that bridge command; this class reports only whether the request was made.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Turbolift;

namespace DomainLogic.DesignCommands
{
    internal class OpenArchive : BaseDesignCmd
    {
        public OpenArchive(DomainData.Project.IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "openarchive";
            DisplayName = "Open Archive";
            Description = "open data from a past session";
            Summary = "Open Archive loads a previously saved project file and restores the design to the state captured in that file. A file dialog prompts you to select the archive file.\n\nOnce opened, the current project is replaced with the saved content, including luminaires, calculation grids, rooms, arrangements, and scene settings. The camera adjusts to frame the loaded content. Any unsaved changes to the current project will be lost when the archive is opened.";
            InputMode = InputMode.GenericFile;
        }

        public override void Start()
        {
            base.Start();

            OnRequestFileInput();
        }

        /// <summary>
        /// Always returns true, with failures reported through OnEnded. InputMode goes to None
        /// first so that no further input is requested while the request runs.
        /// </summary>
        public override async Task<bool> FileSelected(string filePath, ProductFiles productFiles = null)
        {
            InputMode = InputMode.None;

            try
            {
                OnStatusChanged(new DesignerCommandStatus("Sending to bridge..."));
                var output = new EntityChange("Open Archive");
                var opened = await Task.Run(() =>
                {
                    try
                    {
                        // Every current entity is tracked as removed and committed before the
                        // bridge request, so clearing the drawing is its own change. On success it
                        // becomes the result's Entities. The commit is skipped for an already
                        // empty drawing.
                        var oldLuminaries = project.GetDrawingEntities(drawingId).ToArray();
                        output.TrackRemoved(oldLuminaries);
                        if (output.HasChanges)
                            project.CommitChange(output);

                        OnUpdateBridge(new BridgeCommand()
                        {
                            Command = WarpCommand.OpenArchive,
                            Data = filePath,
                            Label = DisplayName,
                            Target = WarpComponent.DesignerBridge
                        });
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Returning false tells the code after the await not to report success,
                        // so a failure raises a single result.
                        OnEnded(new DesignerCommandResult() { Entities = null, Status = "Open failed", Success = false, Exception = ex });
                        return false;
                    }
                });
                if (!opened)
                    return true;

                OnEnded(new DesignerCommandResult() { Entities = output, Status = "Request archive", Success = true });
            }
            catch (Exception ex)
            {
                OnEnded(new DesignerCommandResult() { Entities = null, Status = ex.Message, Success = false });
            }
            return true;
        }
    }
}
