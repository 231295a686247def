/*
 * Replaces the current drawing's content with data read from a legacy file, then hands that data
 * on to the bridge as a preprocessed Warp document. FileSelected snapshots the existing entities,
 * parses on a worker thread and commits one change that removes the old entities and adds the
 * parsed ones. It then serializes the drawing into a WarpRevitDocument and commits a second change
 * that clears the drawing again, leaving at most an outline of the parsed extent. Finally it sends
 * the document through OnUpdateBridge. When an exception is caught it returns false.
 */
using System.Linq;
using DomainData;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.Services;
using Turbolift;
using Turbolift.WarpClasses;
using BoundingBox = DomainData.DrawingEntity.BoundingBox;
using Level = DomainData.Entity.RevitProperties.Level;
using Material = DomainData.Entity.RevitProperties.Material;
using Point = DomainData.DrawingEntity.Point;
using Region = DomainData.DrawingEntity.Region;
using DomainLogic.Parsers;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace DomainLogic.DesignCommands
{
	internal class ParseLegacyCmd : BaseDesignCmd
	{
		public ParseLegacyCmd( IProjectData project, Guid drawingId ) : base( project, drawingId )
		{
			this.Name = "openlegacy";
			this.DisplayName = "Parse Legacy Data";
			this.Description = "Parse legacy data";
			this.Summary =
				"Parse Legacy Data will eventually parse legacy .VSL files.";

			InputMode = InputMode.LegacyFile;
		}

		public override void Start()
		{
			base.Start();
			OnRequestFileInput();
		}

		public override async Task<bool> FileSelected( string filePath, ProductFiles productFiles = null )
		{
			InputMode = InputMode.None;

			try
			{
				OnStatusChanged( new DesignerCommandStatus( "Parsing..." ) );
				Progress<ProgressData> progress = new Progress<ProgressData>();
				progress.ProgressChanged += Progress_ProgressChanged;

				var parser = new Parsers.LegacyFileParser( progress, project );


				var result = new EntityChange();
				// Snapshot taken on the calling thread before parsing, so the first commit removes
				// only entities that existed beforehand.
				var infile = project.GetDrawingEntities( drawingId ).ToArray();
				await Task.Run( () =>
					{
						result = parser.ParseFile( "Legacy",
							filePath, drawingId );
						
						// Removal of the old content is tracked in the same change as the parsed
						// additions.
						result.TrackRemoved( infile );
					}
				);


				BoundingBox drawingExtent = new BoundingBox();

				// The extent comes only from the parsed additions and is measured before anything
				// is committed.
				foreach( var entity in result.GetAdded() )
				{
					if( entity is BaseDrawingEntity drawingEntity )
					{
						drawingExtent.Add( drawingEntity.BoundingBox() );
					}
				}
				
				// A change with nothing in it ends the command as failed without touching the
				// project; the return value is still true.
				if (!result.HasChanges) 
				{
					OnEnded(new DesignerCommandResult()
						{
							Entities = null, Status = "No entities read from file"
								, Success = false
						});
					return true;		        
				}
				result = (EntityChange)project.CommitChange( result );

				// Built after the first commit and before the second, while the drawing still
				// holds the parsed entities.
				WarpRevitDocument wrd = CreateWarpPreprocessDocument();

				// This second snapshot includes the entities just committed, so the following
				// change clears the parsed content from the drawing as well.
				var oldEnts = project.GetDrawingEntities( drawingId ).ToArray();
				var removeEnts = new EntityChange( "Remove existing entities" );
				removeEnts.TrackRemoved(oldEnts);
				// The outline is added only for a valid extent with positive width and height;
				// otherwise the drawing is left with no entities.
				if (drawingExtent.IsValid && drawingExtent.Width > 0 && drawingExtent.Height > 0 && drawingExtent.Height > 0)
					removeEnts.TrackAdded( new Polyline3( drawingExtent.GetBoxBoundaryLine(), this.drawingId ) );

				project.CommitChange( removeEnts );

				// The parsed content reaches the engine side through this document rather than as
				// drawing entities.
				OnUpdateBridge( new BridgeCommand()
				{
					Command = WarpCommand.PreprocessedData, Data = wrd, Target = WarpComponent.None
					                , Label = this.DisplayName
				} );

				// Entities is null because the drawing was cleared after the import; the display
				// state still asks to zoom to entities.
				OnEnded( new DesignerCommandResult()
				{
					Entities = null, Status = "Import complete"
					               , Success = true
					               , Display =
						               new DomainData.Display.DisplayState()
							               {CameraAction = DomainData.Display.CameraAction.ZoomToEntities}
				} );
			}
			catch( Exception e )
			{
				OnEnded( new DesignerCommandResult()
				{
					Entities = null, Status = e.Message
					               , Success = false
				} );
				// A caught failure returns false here.
				return false;
			}


			return true;
		}
		
		private void Progress_ProgressChanged(  object sender, ProgressData e )
		{
			OnStatusChanged( new DesignerCommandStatus( $"{e.Status} {e.Progress:P2}" ) );
		}
		
		private WarpRevitDocument CreateWarpPreprocessDocument()
		{
			// Serializes the project's current state for this drawing.
			var warpDocSerializer = new Serializers.WarpRevitDocumentSerializer();
			return warpDocSerializer.Serialize( project, drawingId );
		}
	}
}
