using DomainData.DrawingEntity;
using DomainData.Project;
using DomainData.Scene;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using Turbolift;
using Turbolift.WarpClasses;

namespace DomainLogic.DesignCommands
{
    internal class SendToBridgeCmd : BaseDesignCmd
    {
        /// <summary>
        /// initialize command
        /// </summary>
        public SendToBridgeCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "sendtobridge";
            DisplayName = "Send to Bridge";
            Description = "Send Warp Designer Document to Bridge";
            Summary = "Send to Bridge pushes the current project data to the Warp engine. The command runs immediately without user interaction.\n\nThis is primarily a development and diagnostic tool for manually synchronizing the project state with the engine without running a full calculation or render.";
            HotKeys = new List<HotKey>()
            {
                new HotKey() { CommandName = Name, CtrlPressed = true, Key = "b" }
            };
        }

        /// <summary>
        /// Command only works if the redo preview has items
        /// </summary>
        /// <returns></returns>
        public override bool CanStart()
        {
            // The command is available only when the drawing holds something to send.
            return project.GetDrawingEntities(drawingId).Any();
        }

        /// <summary>
        /// serializes the project and sends it to the bridge
        /// </summary>
        public override void Start()
        {
            // The document is built from the current project state each time the command runs,
            // with a null third argument.
            Serializers.WarpDesignerDocumentSerializer serializer = new();

            var document = serializer.SerializeProject(project, drawingId, null);

            // Sending happens synchronously on the calling thread, and any exception is not caught
            // here.
            OnUpdateBridge(new BridgeCommand()
            {
                Command = WarpCommand.WARPDATA,
                Data = document,
                Label = DisplayName,
                Target = WarpComponent.Revit
            });

            OnEnded(new DesignerCommandResult() { Status = "Warp Designer Document sent", Success = true });
        }
    }
}
