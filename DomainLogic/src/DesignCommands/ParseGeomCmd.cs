/*
 * Imports a Warp engine input file into the current drawing. Start asks the host for a path, and
 * the host then calls FileSelected. FileSelected parses the file on a worker thread, measures the
 * added drawing entities and adds an outline polyline around them. It commits everything in one
 * CommitChange call and ends the command with a zoom-to-entities camera request. Parser progress
 * is relayed as status text while this runs.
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
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DomainLogic.DesignCommands
{
	internal class ParseGeomCmd : BaseDesignCmd
	{
		public ParseGeomCmd( IProjectData project, Guid drawingId ) : base( project, drawingId )
		{
			this.Name = "parse";
			this.DisplayName = "Parse Engine Data";
			this.Description = "Parse engine data";
			this.Summary =
				"Parse Engine Data loads geometry and scene data from a Warp engine input file and adds it to the current drawing. A file dialog prompts for the input file.\n\nThe file is parsed and the resulting room geometry, surface meshes, and spatial data are added to the project. The camera adjusts to frame the newly imported content. This command is used for loading pre-generated scene geometry and is primarily intended for testing and integration workflows.";


			// This is the input mode in effect while the command waits for a path; FileSelected
			// resets it to None as soon as a path arrives.
			InputMode = InputMode.Folder;

			HotKeys = new List<HotKey>() { new HotKey() {CommandName = Name, Key = "i", CtrlPressed = true} };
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
			// Cleared first, so the command no longer waits for input even if parsing then fails.
			InputMode = InputMode.None;

			try
			{
				OnStatusChanged( new DesignerCommandStatus( "Parsing..." ) );
				// Progress<T> captures the synchronization context that is current at
				// construction, so reports raised by the parser on the worker thread are delivered
				// through that context to Progress_ProgressChanged.
				Progress<ProgressData> progress = new Progress<ProgressData>();
				progress.ProgressChanged += Progress_ProgressChanged;

				var parser = new Parsers.EngineInputParser( progress );

				var result = new EntityChange();
				// Parsing runs on the thread pool; result is a captured local, so it is only read
				// after the await completes.
				await Task.Run( () =>
					{
						result = parser.ParseFile( "EngineInput",
							filePath, drawingId );
					}
				);

				// Each added drawing entity's box widens this box; non-drawing entities in the
				// change do not affect it.
				BoundingBox drawingExtent = new BoundingBox();

				foreach( var entity in result.GetAdded() )
				{
					if( entity is BaseDrawingEntity drawingEntity )
					{
						drawingExtent.Add( drawingEntity.BoundingBox() );
					}
				}

				// The outline of the combined extent goes into the same change, so it is committed
				// together with the imported entities.
				result.TrackAdded( new Polyline3( drawingExtent.GetBoxBoundaryLine(), this.drawingId ) );
				// The committed change, not the locally built one, is the one reported in the
				// command result.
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
				// Any failure in parsing or committing ends the command unsuccessfully with the
				// exception message as status; FileSelected still returns true.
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
			// P2 formats the fraction as a percentage with two decimals, so Status "Reading" with
			// Progress 0.125 shows as "Reading 12.50%" (exact spacing follows the current
			// culture).
			OnStatusChanged( new DesignerCommandStatus( $"{e.Status} {e.Progress:P2}" ) );
		}
	}
}
