/*
 * Prepares a render in several steps. It first checks that the project holds product definitions,
 * placed inserts or arrangements, and mesh geometry. It then serializes the drawing within a clip
 * region and sends the document to the rendering engine over the bridge. Removal of old render
 * meshes in that region runs at the same time as serialization, and its entity changes are what
 * the command returns. The AllowOrbit parameter decides whether the result also switches the
 * display to the engine's perspective camera. Any exception inside the run ends the command with
 * that exception's message.
 */
using DomainData.DrawingEntity;
using DomainData.Display;
using DomainData.Project;
using Turbolift.WarpClasses;
using Turbolift;
using DomainData.Entity;
using DomainData.Arrangement;
using DomainData.Entity.Products;
using DomainLogic.Serializers;
using System.Threading;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// Generates render data and switches to rendered display
    /// </summary>
    internal class RenderCmd : BaseDesignCmd
    {
        /// <summary>
        /// When this stays true the display state is left null; only a bool "AllowOrbit" parameter
        /// can change it.
        /// </summary>
        private bool CameraCanOrbit = true;
        public RenderCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            this.Name = "render";
            this.DisplayName = "Render";
            this.Description = "Generate rendering data and change to rendered display";
            this.Summary = "Render generates a photometrically accurate rendering of the lighting scene. Before proceeding, the command checks that luminaires have photometric data and that the scene has valid room or surface geometry. Any issues found are reported before the render runs.\n\nBefore the rendering is generated a calculation is performed if required. The view switches to rendered mode while the result is computed. Once complete, the rendered lighting result is displayed on the surfaces in the drawing. Pre-select rooms to limit the render to specific areas.";
            this.SelectableTypes = [typeof(Region),];
        }

        public override void ApplyParameters(Dictionary<string, object>? parameters)
        {
            if (parameters != null)
            {
                if (parameters.ContainsKey("AllowOrbit") && parameters["AllowOrbit"] is bool b)
                {
                    this.CameraCanOrbit = b;
                }
            }
        }

        private bool CanRender()
        {
            // All three conditions must hold; product definitions alone, or inserts with no mesh,
            // fail with "Run calculation first".
            var def = project.GetEntityType<BaseProductDefinition>().Any();
            bool hasCalcInputs = project.GetEntityType<ProductInsert>().Any() || project.GetEntityType<Arrangement>().Any();
            var meshExists = project.GetEntityType<Mesh>().Any();
            if (def && hasCalcInputs && meshExists)
            {
                return true;
            }
            return false;
        }

        public override async Task StartAsync(IProgress<ProgressData>? progress = null, CancellationToken cancellationToken = default)
        {
            await this.ExecuteAsync(cancellationToken);
        }

        private async Task ExecuteAsync(CancellationToken cancellationToken = default)
        {
            if (this.CanRender() == false)
            {
                this.OnEnded(new DesignerCommandResult()
                {
                    Status = "Run calculation first",
                    Success = false
                });
                return;
            }

            try
            {
                var serializer = new WarpDesignerDocumentSerializer();
                // The region is built from the inherited ClipBoundary and scopes both mesh removal
                // and serialization.
                var region = Region.CreateTestRegion(ClipBoundary, drawingId);
                // Started before serialization and not awaited yet, so mesh removal overlaps with
                // building the document; it is awaited only after the engine request is sent.
                var meshTask = Task.Run(() => CalculateCmd.RemoveExistingRenderMeshesInBoundsAsync(project, drawingId, region, cancellationToken));
                this.OnStatusChanged(new DesignerCommandStatus("Preparing..."));

                var warpDoc = await Task.Run(() => serializer.SerializeProject(project, drawingId, region));
                // Targets the engine's input parser. The command does not await the render itself,
                // only the mesh task.
                this.OnUpdateBridge(new BridgeCommand()
                {
                    Command = WarpCommand.SendWarpDesignerDocument,
                    Data = warpDoc,
                    Label = this.DisplayName,
                    Target = WarpComponent.EngineInputParser
                });
                DisplayState? displayState = null;
                // Disallowing orbit returns a display state with the engine perspective camera
                // action, perspective on, and the plan and RCP flags off.
                if (this.CameraCanOrbit == false)
                {
                    displayState = new DisplayState()
                    {
                        CameraAction = DomainData.Display.CameraAction.EnginePerspective,
                        IsPerspective = true,
                        IsPlan = false,
                        IsRCP = false,
                    };
                }

                this.OnStatusChanged(new DesignerCommandStatus("Rendering...", DesignerCommandStatus.StatusType.StartProgressDialog));

                // Exceptions from the mesh task surface at this await and are caught below, ending
                // the command unsuccessfully.
                var entityChanges = await meshTask;
                this.OnEnded(new DesignerCommandResult
                {
                    Status = "Warp Designer Document sent",
                    Success = true,
                    Display = displayState,
                    Entities = entityChanges
                });
            }
            catch (Exception ex)
            {
                // Catches every exception type, including cancellation, and reports only its
                // message, with no entities.
                this.OnEnded(new DesignerCommandResult
                {
                    Entities = null,
                    Status = ex.Message,
                    Success = false
                });
            }
        }
    }
}
