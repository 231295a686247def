/*
 * Looks up a drawing entity by an identifier typed as text into the command's properties. When the
 * entity is found, the command ends with a result that jumps the camera to the entity's bounds and
 * selects it. The constructor sets the command's names, a Ctrl+F hot key and a FindProps instance
 * as its properties. Start only posts a prompt, and StepComplete does the parsing and lookup, then
 * hands a match to Execute to build and publish the result.
 */
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands;

    /// <summary>
    /// This command searches for an entity with the requested EntityId.
    /// If it exists, the camera moves to the entity.  This command is 
    /// primarily used to identify errors in original log file. 
    /// </summary>
    class FindEntity : BaseDesignCmd
    {
        public FindEntity(IProjectData project, Guid drawingId)
            : base(project, drawingId)
        { 
            Name = "findentity";
            DisplayName = "Find Entity";
            Description = "Find entity";
            Summary = "Find Entity locates a specific drawing entity by its unique " +
                      "identifier and navigates the camera to display it. Enter the " +
                      "entity ID in the properties panel search field.\n\n" +
                      "If a matching entity is found, the camera automatically frames it in " +
                      "the drawing view and the entity is selected. This command is primarily a " +
                      "diagnostic tool used when an entity ID is known from a log or external data source.";

            // The hot key refers to the command by Name, so Name must be assigned before this list
            // is built.
            HotKeys = new List<HotKey> 
                      { new HotKey
                        {CommandName = Name, Key="f", CtrlPressed=true}
                      };
            // StepComplete reads the search text from this object, so it has to stay a FindProps
            // for any lookup to run.
            DefaultProperties = new FindProps(Name);                   

        }
        public override void Start()
        {
            OnStatusChanged(new DesignerCommandStatus("Enter an entity guid to find, then right click"));
        }
        public override bool StepComplete()
        { 
            // Null text, text that is not a valid Guid, or properties of another type all skip the
            // lookup and fall through to the not-found status.
            if (DefaultProperties is FindProps find && 
                      find.Guid != null && 
                      Guid.TryParse(find.Guid, out Guid targetEntityId))
            {
                // An id that resolves to something other than a BaseDrawingEntity is treated the
                // same as a missing one.
                if (project.GetEntity(targetEntityId) is BaseDrawingEntity de)
                {
                    Execute(de);
                    return true;
                }
            }
            OnStatusChanged(new DesignerCommandStatus("Entity not found"));
            // A miss also returns true, but only the status changes and OnEnded is not raised on
            // this path.
            return true;
        }

        public void Execute(BaseDrawingEntity ent)
        {
            DesignerCommandResult result = new DesignerCommandResult();
            result.Status = "Entities found";
            result.Success = true;
            // The entity's bounding box becomes the target view, with Jump as the camera action.
            result.Display = new DisplayState()
            {
                CameraAction = CameraAction.Jump,
                ViewBounds = ent.BoundingBox()
            };
            result.Selection = new[] { ent.Id };
            OnEnded(result);
        }
    }
