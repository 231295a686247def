/*
 * Imports a Revit export through the Warp parser. It either forwards the parsed document to the
 * bridge for preprocessing or commits it as drawing entities. The file path comes from
 * ApplyParameters when set, otherwise from a file dialog. With preprocessRevitData true, the
 * committed change only removes the drawing's entities and the project's materials and categories
 * and adds an outline of the parsed extent, while the parsed Revit document goes to the bridge.
 * When it is false, those removals are added to the parsed change and it is committed. Camera
 * bounds come from visible meshes, block inserts and regions.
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
using DomainLogic.Serializers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace DomainLogic.DesignCommands
{
	internal class ParseRevitCmd : BaseDesignCmd
	{
		/// <summary>
		/// Set by ApplyParameters; when it is not empty, Start parses this path without requesting
		/// file input.
		/// </summary>
		private string filePath;
		/// <summary>
		/// Selects the bridge command: PreprocessedData when true, or RevitData with the parsed
		/// entities committed locally when false.
		/// </summary>
		private bool preprocessRevitData = true;

		public ParseRevitCmd( IProjectData project, Guid drawingId ) : base( project, drawingId )
		{
			this.Name = "revit";
			this.DisplayName = "Parse Revit Data";
			this.Description = "Parse revit data";
			this.Summary =
				"Parse Revit Data imports room geometry, surface meshes, and other architectural content from a Revit export file into the current project. A file dialog prompts for the file.\n\nOnce selected, rooms, ceilings, walls, and other building geometry are imported and the camera is positioned to frame the content. This is primarily used for debug purposes to test Visual Lighting functionality.";

			InputMode = InputMode.RevitExport;
			
			HotKeys = new List<HotKey>() { new HotKey() {CommandName = Name, Key = "i"} };
		}

		public override void ApplyParameters( Dictionary<string, object> parameters )
		{
			// A null dictionary or a missing key leaves filePath unchanged; a value under the key
			// that is not a string throws InvalidCastException on the cast.
			if( parameters != null )
			{
				if( parameters.ContainsKey("filePath") )
					filePath = (string) parameters["filePath" ];
			}
		}

		public override bool CanStart()
		{
			return true;
		}

		public override void Start()
		{
			base.Start();

			if( !string.IsNullOrEmpty( filePath ) )
				// This is being run manually.
				FileSelected( filePath );
			else
				OnRequestFileInput();
		}

		/// <summary>
		/// The filePath parameter hides the field of the same name; Start passes the field when one
		/// was supplied.
		/// </summary>
		public override async Task<bool> FileSelected( string filePath, ProductFiles productFiles = null )
		{
			InputMode = InputMode.None;

			Progress<ProgressData> progress = new Progress<ProgressData>();
			progress.ProgressChanged += Progress_ProgressChanged;
			try
			{
				OnStatusChanged( new DesignerCommandStatus( "Parsing..." ) );

				var parser = new Parsers.WarpParser( progress, project );

				// output is the change that gets committed; it stays separate from parsed unless
				// preprocessing is off.
				EntityChange output = new EntityChange( "Import rWarp" );
				EntityChange parsed = new EntityChange() {Label = "Revit Data"};
				bool parseFailed = false;
				await Task.Run( () =>
					               {
						               try
						               {
							               parsed = parser.ParseFile( "Revit Doc",
								               filePath, drawingId );

							               // In the default path parsed is never merged into
							               // output, so its entities serve only to size the camera
							               // extent, and the parser's document goes to the bridge.
							               if( preprocessRevitData )
							               {
								               OnUpdateBridge( new BridgeCommand() {Command = WarpCommand.PreprocessedData, Data = parser.RevitDocument
									                                                   , Label = this.DisplayName
									                                                   , Target = WarpComponent.None} );
										}
										else
							               {
								               // Without preprocessing the parsed change becomes
								               // the committed one, and the removals below are
								               // added to it.
								               output = parsed;
								               OnUpdateBridge( new BridgeCommand() {Command = WarpCommand.RevitData, Data = parser.RevitDocument
									                                                   , Label = this.DisplayName, Target = WarpComponent.None} ); 
										}
										

						               }
						               catch ( Exception ex )
						               {
							               // Flagged so the code after the await returns before
							               // reaching the commit and a second OnEnded.
							               parseFailed = true;
							               OnEnded( new DesignerCommandResult()
							               {
								               Entities = null,
								               Status = "Import failed",
								               Success = false,
								               Exception = ex
							               } );
						               }
						               finally
						               {
							               // Clean up event handler
							               progress.ProgressChanged -= this.Progress_ProgressChanged;
						               }
					               }
				               );
				if( parseFailed )
					return true;

				// The progress handler was detached when the worker finished, so status from here
				// on is posted directly.
				OnStatusChanged( new DesignerCommandStatus( "Loading..." ) );
				var drawingExtent = new BoundingBox();

				foreach( var entity in parsed.GetAdded() )
				{
					if( entity is BaseDrawingEntity {IsVisible: true} drawingEntity )
					{
						// Only meshes, block inserts and regions size the extent; other visible
						// drawing entities are ignored.
						if( (entity is Mesh) || (entity is BlockInsert) || (entity is Region) )
							drawingExtent.Add( drawingEntity.BoundingBox() );
					}
				}

				var oldEnts = project.GetDrawingEntities( drawingId );
				output.TrackRemoved( oldEnts.ToArray() );

				// Existing materials and categories are removed in the same change as the drawing
				// entities.
				var oldMaterials = project.GetEntityType<DomainData.Entity.RevitProperties.Material>();
				var oldCategories = project.GetEntityType<DomainData.Entity.RevitProperties.Category>();
				output.TrackRemoved( oldMaterials.ToArray() );
				output.TrackRemoved( oldCategories.ToArray() );

				// The outline is added only for a valid extent, but the camera bounds below use
				// the extent in either case.
				if ( drawingExtent.IsValid )
				{
					output.TrackAdded( new Polyline3( drawingExtent.GetBoxBoundaryLine(), this.drawingId ) );
				}

				var camera = new DomainData.Display.DisplayState()
				{
					CameraAction = DomainData.Display.CameraAction.ZoomToBounds, ViewBounds = drawingExtent
				};

				output = (EntityChange) project.CommitChange( output );

				OnEnded( new DesignerCommandResult()
				{
					Entities = output, Status = "Import complete", Success = true
					                   , Display = camera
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


			return true;
		}

		/// <summary>
		/// Changes the added objects inside the change before it is committed. Added drawing
		/// entities whose Revit category is in categoryIds are hidden, and added Category entities
		/// with a listed Id are marked not displayed. For categoryIds {A}, an added drawing entity
		/// with RevitCategoryId A gets IsVisible false, and an added Category with Id A gets
		/// IsDisplayed false. Entities of other categories keep their flags, as do category-bearing
		/// entities that are not drawing entities.
		/// </summary>
		private static void HideEntsByCategoryInChange(Guid[] categoryIds, EntityChange change)
		{
			foreach ( var entity in change.GetAdded() )
			{
				if ( entity is IRevitCategory revitEntity )
				{
					if ( categoryIds.Contains( revitEntity.RevitCategoryId ) )
					{
						if ( entity is BaseDrawingEntity drawingEntity )
						{
							drawingEntity.IsVisible = false;
						}
					}
				}

				if ( entity is Category category )
				{
					if ( categoryIds.Contains( category.Id ) )
					{
						category.IsDisplayed = false;
					}
				}
			}
		}

		private void Progress_ProgressChanged(  object sender, ProgressData e )
		{
			// P2 shows the fraction as a percentage with two decimals, so 0.5 appears as 50.00%
			// after the status text.
			OnStatusChanged( new DesignerCommandStatus( $"{e.Status} {e.Progress:P2}" ) );
		}
	}
}
