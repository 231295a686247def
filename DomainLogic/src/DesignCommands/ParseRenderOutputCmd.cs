/*
 * Loads a saved render output file into the drawing, replacing whatever was there, and switches
 * the view to rendered mode. FileSelected parses on a worker thread and sizes a box around the
 * visible parsed entities. It then commits one change that removes the old entities and adds the
 * parsed ones plus an outline of that box, using the asynchronous commit with the same progress
 * reporter. After the commit it runs a ChangeDisplayMode command from model to rendered. It ends
 * with a camera state that zooms to the computed bounds.
 */
using System.Collections.Generic;
using System.Linq;
using Turbolift;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.Services;
using BoundingBox = DomainData.DrawingEntity.BoundingBox;
using Level = DomainData.Entity.RevitProperties.Level;
using Material = DomainData.Entity.RevitProperties.Material;
using Point = DomainData.DrawingEntity.Point;
using Region = DomainData.DrawingEntity.Region;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DomainData;
using DomainData.DrawingEntity;
using DomainLogic.Parsers;
using DomainLogic.Serializers;

namespace DomainLogic.DesignCommands
{
	internal class ParseRenderOutputCmd : BaseDesignCmd
	{
		public ParseRenderOutputCmd( IProjectData project, Guid drawingId ) : base( project, drawingId )
		{
			this.Name = "parserenderoutput";
			this.DisplayName = "Parse Render Output";
			this.Description = "Parse render output";
			this.Summary =
				"Parse Render Output loads a previously generated render output file and displays it in the drawing. A file dialog prompts for the file.\n\nExisting drawing content is cleared, then the render result is loaded and the view switches to rendered mode so the result is immediately visible. This is primarily a testing and diagnostic tool for verifying saved render outputs without running a new render pass.";

			InputMode = InputMode.GenericFile;
			
			HotKeys = new List<HotKey>() { new HotKey() {CommandName = Name, Key = "i", CtrlPressed = true, ShiftPressed = true} };
		}

		public override void Start()
		{
			base.Start();
			OnRequestFileInput();
		}

		public override async Task<bool> FileSelected( string filePath, ProductFiles productFiles = null )
		{
			InputMode = InputMode.None;

			// Created outside the try so the finally block can detach the handler whether parsing,
			// committing or switching the display fails.
			Progress<ProgressData> progress = new Progress<ProgressData>();
			progress.ProgressChanged += Progress_ProgressChanged;
			try
			{
				OnStatusChanged( new DesignerCommandStatus( "Parsing..." ) );

				EntityChange output = new EntityChange();
				bool parseFailed = false;

				await Task.Run( () =>
				{
					// Parse errors are reported here with the exception attached, and flagged so
					// the code after the await can stop.
					try
					{
						output = RenderOutputParser.ParseFile(filePath, drawingId, progress);
					}
					catch ( Exception ex )
					{
						parseFailed = true;
						OnEnded( new DesignerCommandResult()
						{
							Entities = null,
							Status = "Import failed",
							Success = false,
							Exception = ex
						} );
					}
				});

				// Returning here keeps a failed parse from reaching the commit and calling OnEnded
				// a second time.
				if( parseFailed )
					return true;

				OnStatusChanged( new DesignerCommandStatus( "Loading..." ) );
				var drawingExtent = new BoundingBox();

				foreach ( var entity in output.GetAdded() )
				{
					// Hidden entities are still imported, but they do not widen the extent used
					// for the outline and the camera bounds.
					if ( entity is BaseDrawingEntity { IsVisible: true } drawingEntity )
					{
						drawingExtent.Add( drawingEntity.BoundingBox() );
					}
				}

				// Remove all existing entities
				var oldEnts = project.GetDrawingEntities( drawingId ).ToArray();
				// Removals go into the same change as the additions, so clearing and loading are
				// committed together.
				output.TrackRemoved( oldEnts );

				output.TrackAdded(  new Polyline3( drawingExtent.GetBoxBoundaryLine(), this.drawingId ) );
				// ViewBounds carries the extent itself, so the camera frames the visible parsed
				// content.
				var cameraState = new DomainData.Display.DisplayState()
				{
					CameraAction = DomainData.Display.CameraAction.ZoomToBounds,
					Mode = DomainData.Display.DisplayMode.Rendered,
					ViewBounds = drawingExtent
				};

				// The progress reporter is reused for the commit; with CancellationToken.None the
				// commit cannot be cancelled.
				IEntityChange commited = await project.CommitChangeAsync(output, progress, CancellationToken.None);

				output = (EntityChange)commited;
				// A separate command switches the display; its parameters name the mode being left
				// (Model) and the mode requested (Rendered), with edges and phantom display turned
				// off.
				var commitTask = new ChangeDisplayMode( project, drawingId );
				var parameters = new Dictionary<string, object>();
				parameters.Add( "current", DomainData.Display.DisplayMode.Model );
				parameters.Add( "requested", DomainData.Display.DisplayMode.Rendered );
				parameters.Add( "edges", false );
				parameters.Add( "phantom", false );

				commitTask.ApplyParameters( parameters );

				commitTask.Start();

				// Display carries the camera state prepared above, including the Rendered mode and
				// the computed bounds.
				OnEnded( new DesignerCommandResult()
				{
					Entities = output, Status = "Import complete"
					                 , Success = true
					                 , Display = cameraState
				} );
			}
			catch( Exception ex )
			{
				OnEnded( new DesignerCommandResult()
				{
					Entities = null, Status = ex.Message
					                 , Success = false
				} );
			}
			finally
			{
				// Clean up event handler
				progress.ProgressChanged -= Progress_ProgressChanged;
			}


			return true;
		}
		
		private void Progress_ProgressChanged(  object sender, ProgressData e )
		{
			OnStatusChanged( new DesignerCommandStatus( $"{e.Status} {e.Progress:P2}" ) );
		}
	}
}
