/*
 * Saves the project archive by asking the user for an output path, then handing that path to the
 * render component in a bridge command. Start requests the file, and FileSelected does the send on
 * a thread-pool task while the caller awaits it. The failed flag stops the success ending from
 * following a failure already reported by the inner catch. The outer catch reports any other
 * exception by its message.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainData.Scene;
using DomainLogic.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Turbolift;

namespace DomainLogic.DesignCommands
{
    internal class SaveArchive : BaseDesignCmd
    {
        /// <summary>
        /// setup command
        /// </summary>
        public SaveArchive(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "savearchive";
            DisplayName = "Save Archive";
            Description = "save data from session";
            Summary = "Save Archive saves the current project to an archive file for later retrieval. A file dialog prompts for the output file location.\n\nAll design data is saved, including luminaires, calculation grids, rooms, arrangements, and scene settings. Use this command to create checkpoints during a session, back up work in progress, or share the project with other users. The saved file can be reopened with Open Archive.";

            InputMode = InputMode.OutputFile;
        }

        public override void Start()
        {
            base.Start();
            OnRequestFileInput();
        }

        public override async Task<bool> FileSelected(string filePath, ProductFiles productFiles = default)
        {
            // Input mode is cleared as soon as a path arrives, before the send starts.
            InputMode = InputMode.None;

            try
            {
                OnStatusChanged(new DesignerCommandStatus("Sending to bridge..."));
                var failed = false;
                // The bridge call runs off the calling thread; failed is captured by the lambda
                // and read only after the await completes.
                await Task.Run(() => 
                {
                    try
                    {
                        OnUpdateBridge(new BridgeCommand()
                        {
                            Command = WarpCommand.SaveArchive,
                            Data = filePath,
                            Label = DisplayName,
                            Target = WarpComponent.Render
                        });
                    }
                    catch (Exception exc)
                    {
                        failed = true;
                        OnEnded(new DesignerCommandResult() { Entities = null, Status = "Save failed", Success = false, Exception = exc });
                    }
                });

                // The success ending is skipped when the inner catch has already ended the command.
                if (!failed)
                    OnEnded(new DesignerCommandResult() { Entities = null, Status = "Asked for archive", Success = true });
            } 
            catch (Exception exc)
            {
                // This catch covers exceptions from the status update or the awaited task itself,
                // and reports only the message text.
                OnEnded(new DesignerCommandResult() { Entities = null, Status = exc.Message, Success = false });
            }

            // True is returned whether the save worked or not; the outcome travels in the OnEnded
            // result.
            return true;
        }
    }
}
