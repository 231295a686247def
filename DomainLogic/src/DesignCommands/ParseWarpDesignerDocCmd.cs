/*
 * Adds calculation grids and luminaire placements read from a designer document file to the
 * current drawing, leaving existing content in place. Start requests a file, and FileSelected
 * parses it on a worker thread with a parser that is given the project. FileSelected then wraps
 * every added drawing entity's box in an outline polyline and commits the additions and the
 * outline as one change. It ends with a zoom-to-entities camera request.
 */
using System.Collections.Generic;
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
using System.Threading.Tasks;

namespace DomainLogic.DesignCommands
{
	internal class ParseWarpDesignerDocCmd : BaseDesignCmd
	{
		public ParseWarpDesignerDocCmd( IProjectData project, Guid drawingId ) : base( project, drawingId )
		{
			this.Name = "parsedesignerentities";
			this.DisplayName = "Parse Calc Grid And Luminaire Data";
			this.Description = "Parse calc grid and luminaire data";
			this.Summary =
				"Parse Calc Grid and Luminaire Data loads previously saved calculation grids and luminaire placements from a designer document file. A file dialog prompts for the input file.\n\nThe grids and luminaires from the file are added to the project alongside whatever is currently in the drawing. The camera adjusts to frame the imported content. Use this command to restore a previous layout or apply a standard template of grids and luminaires into an existing room setup.";


			// Uses designer export input; the hotkey is a plain Q.
			InputMode = InputMode.DesignerExport;
			
			HotKeys = new List<HotKey>() { new HotKey() {CommandName = Name, Key = "q"} };
		}

		public override bool CanStart()
		{
			// Available regardless of the project's undo history.
			return true;
		}

		public override void Start()
		{
			base.Start();
			OnRequestFileInput();
		}

		public override async Task<bool> FileSelected( string filePath, ProductFiles productFiles = null )
		{
			// Cleared first, so the command no longer waits for input even if parsing fails.
			InputMode = InputMode.None;

			try
			{
				OnStatusChanged( new DesignerCommandStatus( "Parsing..." ) );
				// Progress<T> captures the current synchronization context here, so parser reports
				// from the worker thread reach Progress_ProgressChanged through that context.
				Progress<ProgressData> progress = new Progress<ProgressData>();
				progress.ProgressChanged += Progress_ProgressChanged;

				var parser = new Parsers.SavedGridAndLumParser( progress, project );

				EntityChange  result = new EntityChange();
				bool parseFailed = false;
				// The inner catch reports parse errors with the exception attached; the outer
				// catch handles later failures, such as in the commit, with only the message.
				await Task.Run( () =>
					               {
						               try
						               {
							               result = parser.ParseFile( "designerDoc",
								               filePath, drawingId );
						               }
						               catch ( Exception ex2 )
						               {
							               parseFailed = true;
							               OnEnded( new DesignerCommandResult()
							               {
								               Entities = null,
								               Status = "Import failed",
								               Success = false,
								               Exception = ex2
							               } );
						               }
					               }
				);

				// Returning here keeps a failed parse from reaching the commit and calling OnEnded
				// a second time; the return value is still true.
				if( parseFailed )
					return true;

				BoundingBox drawingExtent = new BoundingBox();

				// Unlike the render output import, hidden entities also widen the extent here.
				foreach( var entity in result.GetAdded() )
				{
					if( entity is BaseDrawingEntity drawingEntity )
					{
						drawingExtent.Add( drawingEntity.BoundingBox() );
					}
				}
				// Nothing is removed from the drawing, so the outline covers only the imported
				// entities, not what was already there.
				result.TrackAdded( new Polyline3( drawingExtent.GetBoxBoundaryLine(), this.drawingId ) );
				// The committed change, not the locally built one, is reported in the command
				// result.
				result = (EntityChange) project.CommitChange( result );

				OnEnded( new DesignerCommandResult()
				{
					Entities = result, Status = "Import complete"
					                   , Success = true
					                   , Display =
						                   new DomainData.Display.DisplayState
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
			}


			return true;
		}

		private void Progress_ProgressChanged( object sender, ProgressData e )
		{
			// P2 shows the fraction as a percentage with two decimals, so 0.25 appears as 25.00%
			// after the status text.
			OnStatusChanged( new DesignerCommandStatus( $"{e.Status} {e.Progress:P2}" ) );
		}
	}
}
