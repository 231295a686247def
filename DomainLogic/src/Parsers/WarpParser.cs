/*
 * Turns a deserialized Warp document, together with any linked documents, into one EntityChange of
 * designer entities: building meshes, polylines, block inserts, views, regions, calc grids,
 * product definitions, arrangements and product inserts. ParseWarpDocument first fills lookup
 * dictionaries keyed by source ids (categories, materials, element definitions, levels). It then
 * parses scenes, element geometry, views, spatial elements, linked documents, grids, luminaire
 * definitions, user regions, arrangements and instances in a fixed order, because later steps read
 * what earlier ones stored. That shared state lives in the parser's fields, alongside
 * documentTransform, projectBounds and the per-kind entity dictionaries, and nothing here clears
 * it. Static helpers convert faces, meshes, arcs and edge loops into vertex, index, normal and
 * edge data, and also back ParseViewElements.
 */
using System.Drawing;
using System.IO.Compression;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using DomainData;
using DomainData.Arrangement;
using DomainData.Arrangement.Strategies;
using DomainData.Calc;
using static DomainData.Calc.Point;
using static DomainData.DrawingEntity.CalcGrid;
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.RevitProperties;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainData.Scene;
using DomainLogic.Services;
using DomainLogic.LumenMethod;
using Utilities.IO;
using Level = DomainData.Entity.RevitProperties.Level;
using Mesh = DomainData.DrawingEntity.Mesh;
using Region = DomainData.DrawingEntity.Region;
using Transform = DomainData.DrawingEntity.Transform;
using Turbolift.WarpClasses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using Turbolift;
using DomainLogic.Parsers.Warp;
using DomainLogic.ChangeCoordinator;

namespace DomainLogic.Parsers;

/// <summary>
/// Holds all import state in instance fields that no method here clears. Calling a parse method a
/// second time on the same instance therefore tracks the entities stored by the first call again,
/// alongside the new ones.
/// </summary>
internal class WarpParser : IFileParser
{
	/// <summary>
	/// Key looked up in the categories dictionary passed to ParseLuminaireDefinitions. When that
	/// key is present, its Category Id becomes the category of every product definition built from
	/// the file.
	/// </summary>
	private const long LightingFixturesCategoryId = -2001120;
	/// <summary>
	/// An arrangement whose Settings.LevelId equals this value skips the level lookup, and its
	/// Settings.LevelId ends up as Guid.Empty.
	/// </summary>
	private const long NoLevelId = -1;

	readonly IProgress<ProgressData> progress;
	private readonly IProjectData projectData;
	internal SceneController sceneManager;
	private Guid drawingId;
	/// <summary>
	/// Despite its name, this is keyed by the designer View's Id, not by the view name. Every
	/// parsed view is tracked as an added entity at the end of ParseWarpDocument.
	/// </summary>
	private readonly Dictionary<Guid, View> viewName = [];
	/// <summary>
	/// Receives every top-level mesh built from element solids and meshes, in both the main and
	/// linked documents. ParseLuminaireInstances searches it to find host faces, and the
	/// RoomReflectanceInferrer reads its values.
	/// </summary>
	private readonly Dictionary<Guid, Mesh> revitEnts = [];
	private readonly Dictionary<Guid, RevitPolyline3> revitLineEnts = [];
	private readonly Dictionary<Guid, BlockInsert> revitInserts = [];
	private readonly Dictionary<Guid, RevitText> revitTextEnts = [];
	/// <summary>
	/// Fallback color for any mesh whose RevitMaterialId is not in fileMaterials. An override
	/// material can still replace it afterwards.
	/// </summary>
	public readonly Color DefaultColor = Color.HotPink;
	private readonly Dictionary<long, WarpMaterial> materials = [];
	private readonly Dictionary<long, WarpCategory> categories = [];
	private readonly Dictionary<long, Level> levelLookup = [];
	/// <summary>
	/// Keyed by the category's source RevitId. Mesh, curve and definition parsing use it to turn
	/// that id into the designer Category Id. Because AddCategoryDictionary assigns through the
	/// indexer, a linked document with the same RevitId replaces the earlier entry.
	/// </summary>
	private readonly Dictionary<long, Category> fileCategories = [];
	private readonly Dictionary<long, Material> fileMaterials = [];
	/// <summary>
	/// Holds materials that have no RevitId, keyed by their VisualId. Geometry points at one of
	/// these through its ActiveMaterialID.
	/// </summary>
	private readonly Dictionary<Guid, OverrideMaterial> fileOverrideMaterials = [];
	private readonly DomainData.Entity.RevitProperties.Metadata metadata = new();
	/// <summary>
	/// elementDefinitions keeps the raw definition elements and fileDefinitions keeps the
	/// BlockDefinition built from them. Both are keyed by the same definition id and are filled
	/// together, so instance parsing can check one dictionary and index the other.
	/// </summary>
	private readonly Dictionary<long, WarpElement> elementDefinitions = [];
	private readonly Dictionary<long, BlockDefinition> fileDefinitions = [];
	/// <summary>
	/// Grows as each solid, mesh and block insert is parsed. ParseViews runs after the main
	/// document's elements, so at that point the box already covers their geometry.
	/// </summary>
	private readonly BoundingBox projectBounds = new();
	/// <summary>
	/// Because this is always true, ParseElement sends nested instances down the BlockInsert path
	/// (ParseInstanceAsInstance) instead of flattening them into meshes.
	/// </summary>
	private readonly bool UseInstances = true;
	/// <summary>
	/// Both dictionaries are keyed by a result Name such as "Regions" or "Element Solids".
	/// AppendWarning grows the arrays as each element and each parse step reports.
	/// </summary>
	internal Dictionary<string, string[]> Warnings {get; private set;} = new();
	internal Dictionary<string, string[]> Errors { get; private set; } = new();
	/// <summary>
	/// Counts every mesh produced by the solid, mesh and instance workers, including meshes made
	/// for block definitions.
	/// </summary>
	internal int SurfaceCount { get; private set; }
	//selected View
	internal View? SelectedView { get; private set; }
	internal WarpRevitDocument? RevitDocument { get; private set; }
	/// <summary>
	/// Applied to every converted vertex, normal and curve point. It is set to the main document's
	/// transform before its dictionaries are built, then replaced by each linked document's
	/// transform in turn, so after ParseLinkedDocuments it holds the last linked document's
	/// transform.
	/// </summary>
	WarpTransform documentTransform = new();
	public WarpParser(IProgress<ProgressData> progress, IProjectData projectData)
	{
		this.progress = progress;
		this.projectData = projectData;
		sceneManager = new(projectData);
	}

	/// <summary>
	/// Records the target drawing before reading, because every entity built during the parse is
	/// created with this drawingId. Changes from a file read this way are undoable.
	/// </summary>
	public EntityChange ParseFile(string sourceIdentifier, string filename, Guid drawingId)
	{
		this.drawingId = drawingId;
		return ParseFile(filename);
	}

	/// <summary>
	/// Writes solved engine values onto calc grids that already exist in the project. Grids with
	/// SIMULATION_UNSOLVED are skipped. Any other grid whose Guid has no CalcGrid in the project
	/// throws and aborts the whole update, and an invalid value array from SetGridCalcValues throws
	/// as well.
	/// </summary>
	public EntityChange ParseEngineResults(WarpDesignerDocument document, IProjectData project, Guid drawId)
	{
		EntityChange change = new() { Label = "Engine Results" };
		List<BaseDrawingEntity> entities = new();
		int progress = 0;
		int size = document.CalcGrids.Count;

		var scenes = project.GetEntityType<SceneDefinition>().ToArray();
		foreach (WarpCalcGrid warpGrid in document.CalcGrids)
		{
			if (warpGrid.CalcStatus != CalcStatus.SIMULATION_UNSOLVED) //meaning values were found
			{
				// This lookup relies on ParseGrids having stored each grid under the Warp grid's
				// Guid through Duplicate(warpGrid.Guid).
				var designerGrid = project.GetEntity(warpGrid.Guid) as CalcGrid;
				if (designerGrid == null)
				{
					throw new System.Collections.Generic.KeyNotFoundException("Calc Grid not found");
				}
				SetGridCalcValues(designerGrid, warpGrid, scenes);
				// The state is set after the values so that it matches the data just written.
				designerGrid.State = WarpUtils.ToCalculationState(warpGrid.CalcStatus);
				entities.Add(designerGrid);

				// Only updated grids advance the counter, while size counts every grid. With 4
				// grids and 1 unsolved, the reports are 0.25, 0.5 and 0.75, and 1.0 is never
				// reached.
				this.progress.Report(new ProgressData("Updating Calc Grid...", ++progress / (float)size));
			}
		}

		// The grids are tracked as changed rather than added because they are already project
		// entities.
		change.TrackChanged(entities.ToArray());
		return change;
	}

	/// <summary>
	/// The stream is disposed when this method returns, after Deserialize has consumed it. The
	/// deserialized document stays available through RevitDocument.
	/// </summary>
	private EntityChange ParseFile(string filename)
	{
		using FileStream filestream = File.OpenRead(filename);
		RevitDocument = WarpRevitDocument.Deserialize(filestream);
		return ParseWarpDocument(RevitDocument, true);
	}

	/// <summary>
	/// Entry point for an already deserialized document. It uses the default undoable = false,
	/// unlike the file path.
	/// </summary>
	internal EntityChange ReadWarpDocument(WarpRevitDocument document, Guid drawingId)
	{
		this.drawingId = drawingId;
		return ParseWarpDocument(document);
	}

	private EntityChange ParseWarpDocument(WarpRevitDocument document, bool undoable = false)
	{
		// This is the main parsing function for a file we call the Main document. It can
		//  potentially other Linked Document files as well. You can do things relative
		//  to just the main file, like metadata and settings. Everything else that we
		//  are concerned with can be found in a linked document as well as the main.

		// We create the massive EntityChange that houses all of the entities that are
		//  created from this parse. We'll continue to add to it, as we parse various
		//  aspects of the various Lighting Calc revit files.

		List<BaseDrawingEntity> addedEntities = new();
		// ApplyChangeWatchers is false here. The coordinators listed below are attached explicitly
		// once the change is complete.
		EntityChange change = new EntityChange() { Label = "Revit Import", IsUndoable = undoable, ApplyChangeWatchers = false };

		// These three coordinators always watch the change. A SceneCoordinator is added only when
		// the document provides no usable active scene.
		List<IChangeCoordinator> coordinators = new()
		{
			new DomainLogic.ChangeCoordinator.ProductCoordinator(projectData),
			new DomainLogic.ChangeCoordinator.GridStateCoordinator(projectData),
			new DomainLogic.ChangeCoordinator.MaterialCoordinator(projectData)
		};

		// Dictionaries

		metadata.DocumentTitle = document.Metadata.Title;
		metadata.DocumentPathName = document.Metadata.PathName;
		// Reads the size of the path stored in the document. If that path is empty, missing or
		// unreadable, the size is 0.
		metadata.FileSize = FileSizeInBytes(metadata.DocumentPathName);
		metadata.DocumentCreationGuid = document.Metadata.DocumentCreationGuid;
		// The transform must be set before the dictionaries are built, because
		// AddElementDefinitionDictionary converts definition geometry through
		// GetEntityFromElementFace, which applies documentTransform.
		documentTransform = document.Metadata.Transform;
		AddDocumentParameters(document.Metadata.DocumentParameters);
		// Categories and materials go first because ParseDefinition, called while adding element
		// definitions, looks up fileCategories and fileMaterials to tag the definition meshes.
		AddCategoryDictionary(document.Categories, document.CategoryCalcOverrides);
		AddMaterialDictionary(document.Materials);
		AddElementDefinitionDictionary(document.ElementDefinitions);
		AddLevelDictionary(document.Levels);

		// Everything above this we can (or need to) do before anything else. Meaning
		//  we don't have to parse anything else to get these things in place.

		// The rest of the work is done below. We do things in a particular order since
		//  some of the processing of one domain object may need the results of a previous
		//  domain object's processing. There's too much data to not do it this way.

		// First we parse the elements, including the definitions.

		float updates = 12;
		// There are twelve UpdateProgress calls, and step runs from 0 to 11. The last report is
		// therefore 11/12, about 0.917.
		int step = 0;

		UpdateProgress("Dictionaries...", step++, updates);
		// The default result keeps the name "Scenes" with empty message lists, so it joins the
		// warning and error merge even when no scenes are parsed.
		Warp.Result<EntityChange> results = new() { Name = "Scenes" };
		WarpSceneDefinition? firstSceneDefinition = null;
		// firstSceneDefinition is the scene whose Id equals ActiveScene, not the first in the
		// list. It stays null when no scene matches, and later steps then treat every grid and
		// luminaire as visible.
		if (document.SceneDefinitions.Count > 0 && document.ActiveScene.HasValue)
		{
			results = ParseScenes(document.SceneDefinitions, document.ActiveScene);
			firstSceneDefinition = document.SceneDefinitions.FirstOrDefault(s => s.Id == document.ActiveScene);
		}
		else
		{
			// We need to make new scenes if we don't have an active one in the document.
			coordinators.Add(new SceneCoordinator(projectData));
		}

		UpdateProgress("Scenes...", step++, updates);
		// Main-document elements are parsed before views so that projectBounds already contains
		// their geometry when non-perspective views take it as ViewBounds.
		foreach (WarpElement element in document.Elements)
		{
			ParseElement(element);
		}

		UpdateProgress("Elements...", step++, updates);
		ParseViews(document.Views, document.CurrentViewId);

		UpdateProgress("Views...", step++, updates);
		// Levels are already in levelLookup at this point, so every region can be assigned its
		// level.
		Warp.Results<Region> rooms = ParseSpatialElements(document.SpatialElements, document.EngineSpatialElements);
		addedEntities.AddRange(rooms.Entities);

		UpdateProgress("Rooms...", step++, updates);
		// Linked documents are parsed after views and rooms. Their categories therefore do not
		// exist when hidden view categories are resolved, and their levels are not available to
		// spatial elements.
		ParseLinkedDocuments(document.LinkDocuments);

		UpdateProgress("Linked Docs...", step++, updates);
		Warp.Results<CalcGrid> grids = ParseGrids(document.CalcGrids, firstSceneDefinition);
		addedEntities.AddRange(grids.Entities);

		UpdateProgress("Calc Grids...", step++, updates);
		Warp.Result<Dictionary<Guid, BaseProductDefinition>> lumDefinitions =
			ParseLuminaireDefinitions(document.LuminaireDefinitions, document.PhotometryDefinitions, document.AlternateLuminaireDefinitions, fileCategories);
		// The null-coalescing guard gives an empty map, so the arrangement and instance steps can
		// index it safely.
		Dictionary<Guid, BaseProductDefinition> luminaireDefinitions = lumDefinitions.Entity ?? [];

		UpdateProgress("Lum Definitions...", step++, updates);
		Warp.Results<Region> userRegions = ParseUserRegions(document.Regions);
		addedEntities.AddRange(userRegions.Entities);

		UpdateProgress("User Rooms...", step++, updates);
		// May be null. The arrangement and instance steps then fall back to the per-arrangement or
		// per-instance ShowProductTags and ShowTag values.
		var ps = projectData.GetEntityType<ProjectSettings>().FirstOrDefault();
		(Warp.Results<Arrangement> area, List<Guid> perimeterGuids) arrangements = ParseArrangements(
			document.Arrangements,
			document.LuminaireInstances,
			luminaireDefinitions,
			document.Regions,
			ps,
			rooms.Entities.Concat(userRegions.Entities).ToList(),
			firstSceneDefinition);
		// The second tuple item lists the luminaire instance Guids owned by arrangements. It must
		// exist before ParseLuminaireInstances, which skips those Guids.
		addedEntities.AddRange(arrangements.area.Entities);

		UpdateProgress("Arrangements...", step++, updates);
		var instances = ParseLuminaireInstances(
			document.LuminaireInstances,
			arrangements.perimeterGuids,
			luminaireDefinitions,
			ps,
			drawingId,
			revitEnts,
			levelLookup,
			firstSceneDefinition);
		addedEntities.AddRange(instances.Entities);

		UpdateProgress("Instances...", step++, updates);

		// Settings
		ps = ParseProjectSettings(ps, document.Settings);
		if (ps != null)
		{
			change.TrackChanged(ps);
		}

		UpdateProgress("Settings...", step++, updates);

		// These collections are gathered only after every parse step, so they also include
		// geometry from linked documents.
		addedEntities.AddRange(revitEnts.Values);
		addedEntities.AddRange(revitLineEnts.Values);
		addedEntities.AddRange(revitTextEnts.Values);
		addedEntities.AddRange(viewName.Values);
		addedEntities.AddRange(revitInserts.Values);
		change.TrackAdded(addedEntities.ToArray());
		change.TrackAdded(luminaireDefinitions.Values.ToArray());
		change.TrackAdded(levelLookup.Values.ToArray());
		change.TrackAdded(fileCategories.Values.ToArray());
		change.TrackAdded(fileMaterials.Values.ToArray());
		change.TrackAdded(fileDefinitions.Values.ToArray());
		change.TrackAdded(metadata);
		if (fileOverrideMaterials.Count > 0)
		{
			change.TrackAdded(fileOverrideMaterials.Values.ToArray());
		}

		IResult[] values =
		[
			rooms,
			grids,
			lumDefinitions,
			userRegions,
			arrangements.area,
			results
		];

		// Element-level messages were already merged inside ParseElement. These calls add the
		// step-level results under their own names.
		Warnings = AppendWarning(Warnings, ProcessWarnings(values));
		Errors = AppendWarning(Errors, ProcessErrors(values));
		
		// Coordinators are attached last, so they see the complete change, including every tracked
		// addition.
		foreach(var cc in coordinators)
		{
			cc.WatchChange(change);
		}

		return change;
	}
	
	/// <summary>
	/// Collects the warnings of all results that share a Name into one array, and drops names with
	/// no warnings. For example, "Regions" with two warnings and "Calc Grids" with none gives a
	/// single "Regions" entry holding two strings.
	/// </summary>
	static Dictionary<string, string[]> ProcessWarnings(IResult[] results)
	{
		Dictionary<string, string[]> response = [];
		var groups = results.GroupBy(x => x.Name);
		foreach (var group in groups)
		{
			response[group.Key] = group.SelectMany(r => r.Warnings)
				.ToArray();
			if (response[group.Key].Length == 0)
			{
				response.Remove(group.Key);
			}
		}
		return response;
	}

	/// <summary>
	/// Mutates main and returns it. New keys are copied over, and existing keys get the new strings
	/// appended. For example, main["Element Solids"] = [a] plus toAppend [b] becomes [a, b].
	/// </summary>
	static Dictionary<string, string[]> AppendWarning(Dictionary<string, string[]> main, Dictionary<string, string[]> toAppend)
	{
		foreach (string key in toAppend.Keys)
		{
			if (!main.ContainsKey(key))
			{
				main[key] = toAppend[key];
			}
			else
			{
				var newValues = main[key].ToList();
				newValues.AddRange(toAppend[key]);
				main[key] = newValues.ToArray();
			}
		}
		return main;
	}

	/// <summary>
	/// Does the same as ProcessWarnings, but over each result's Errors.
	/// </summary>
	static Dictionary<string, string[]> ProcessErrors(IResult[] results)
	{
		Dictionary<string, string[]> response = [];
		var groups = results.GroupBy(x => x.Name);
		foreach (var group in groups)
		{
			response[group.Key] = group.SelectMany(r => r.Errors)
				.ToArray();
			if (response[group.Key].Length == 0)
			{
				response.Remove(group.Key);
			}
		}
		return response;
	}

	/// <summary>
	/// Returns 0 instead of throwing when the path is blank, the file is absent, or any exception
	/// occurs, so metadata always gets a size.
	/// </summary>
	private long FileSizeInBytes(string filePath)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(filePath))
			{
				return 0;
			}
			if (!File.Exists(filePath))
			{
				return 0;
			}
			var fileInfo = new FileInfo(filePath);
			return fileInfo.Length;
		}
		catch (UnauthorizedAccessException) { return 0; }
		catch (IOException) { return 0; }
		catch (Exception) { return 0; }
	}

	private void UpdateProgress(string label, int step, float totalSteps)
	{
		this.progress.Report(new ProgressData(label, step / totalSteps));
	}

	/// <summary>
	/// Builds one designer View per Warp view. It records SelectedView, sets the camera and display
	/// flags, resolves bounds, and maps hidden category ids to designer Category Ids. grouped is
	/// keyed by GroupName over the same list.
	/// </summary>
	private void ParseViews(List<WarpView> views, long selectedViewInRevitId)
	{
		var grouped = views
			.GroupBy(view => view.GroupName)
			.ToDictionary(g => g.Key, g => g.ToList());
		foreach (var view in views)
		{
			View designerView = new View(view.Name, drawingId)
			{
				RevitId = view.Id
			};

			// If several views share the selected id, the last one parsed wins.
			if (view.Id == selectedViewInRevitId)
			{
				SelectedView = designerView;
			}


			if (grouped.ContainsKey(view.GroupName))
			{
				designerView.GroupName = view.GroupName;
			}
			designerView.ViewDisplayState = new DisplayState()
			{
				CameraAction = CameraAction.ZoomAll,
				CameraPosition = WarpUtils.ToXYZ(view.CameraPosition),
				CameraDirection = WarpUtils.ToXYZ(view.CameraDirection),
				CameraUp = WarpUtils.ToXYZ(view.UpDirection),
				Mode = WarpUtils.ToDisplayMode(view.DisplayStyle),
				ShowEdges = WarpToShowEdges(view.DisplayStyle),
				ShowPhantomEdges = false,
				IsPerspective = view.IsPerspective,
				IsRCP = view.ViewType == WarpViewType.REFLECTED_CEILING_PLAN,
				IsPlan = view.ViewType == WarpViewType.PLAN
			};
			// An active section box sets both the clipping bounds and the view bounds. A
			// perspective view without a section box keeps its default ViewBounds.
			if (view.SectionBoxActive && view.SectionBox != null)
			{
				designerView.ViewDisplayState.ClippingBounds = WarpUtils.ToBoundingBox(view.SectionBox);
				designerView.ViewDisplayState.ViewBounds = designerView.ViewDisplayState.ClippingBounds;
			}
			else if (!view.IsPerspective)
			{
				designerView.ViewDisplayState.ViewBounds = projectBounds;
			}
			// Hidden ids that are not yet in the category dictionaries are skipped. At this point
			// those dictionaries hold only the main document's categories.
			foreach (var hiddenCategoryId in view.HiddenCategoryIds)
			{
				if (categories.ContainsKey(hiddenCategoryId))
				{
					designerView.ViewDisplayState.HiddenCategoryIds.Add(fileCategories[hiddenCategoryId].Id);
				}
			}
			viewName[designerView.Id] = designerView;
		}
	}

	/// <summary>
	/// Builds one Region per spatial element from its faces that carry a mesh. A room with no faces
	/// is reported as an error, and a region less than 5.0 units tall is dropped with a warning.
	/// The remaining regions are then replaced where the engine data reports different heights.
	/// </summary>
	private Warp.Results<Region> ParseSpatialElements(List<WarpSpatialElement> elements, List<WarpEngineSpatialElement> engineElements)
	{
		Warp.Results<Region> results = new() { Name = "Regions" };
		Dictionary<string, Region> responses = [];
		foreach (WarpSpatialElement element in elements)
		{
			Region region = new(element.Name, this.drawingId)
			{
				RevitSpatialElementId = element.Id
			};
			if (levelLookup.ContainsKey(element.RevitLevelId))
			{
				region.Level = levelLookup[element.RevitLevelId].Id;
			}
			foreach (var face in element.Faces.Where(f => f.Mesh != null))
			{
				Mesh designerFace = GetEntityFromElementFace(face);
				designerFace.Color = Color.FromArgb(50, 150, 255, 50);
				// The new face mesh takes the converted face's vertices, indices, edge segments
				// and normals, and is created for this drawing.
				region.AddFace(new Mesh(drawingId)
				{
					Vertices = designerFace.Vertices,
					Indices = designerFace.Indices,
					EdgeSegments = designerFace.EdgeSegments,
					Normals = designerFace.Normals
				});
			}
			// Height example: a region whose bounding box runs from Z 10 to Z 14 has height 4,
			// which is below 5.0, so it is warned about and dropped. Faceless elements that are
			// not rooms are dropped silently.
			if (!region.Faces.Any())
			{
				if (element.Type == WarpSpatialElementType.Room)
				{
					results.Errors.Add($"Room missing faces: {region.Label}");
				}
			}
			else if (region.BoundingBox().Max.Z - region.BoundingBox().Min.Z < 5.0)
			{
				// Ignore for being less than 5' tall
				results.Warnings.Add($"Room ignored for being less than 5' tall: {region.Label}");
			}
			else
			{
				// Regions are keyed by Label, so a later element with the same name replaces an
				// earlier one.
				responses[region.Label] = region;
			}
			results.ProcessedCount++;
		}

		// Every engine-corrected region replaces the region with the same Label, so each room
		// appears once in the output.
		var engineRegions = ParseEngineSpatialElements(engineElements, elements, responses);
		foreach (var corrected in engineRegions)
		{
			if(responses.ContainsKey(corrected.Label)) 
			{
				responses.Remove(corrected.Label);
			}
		}
		results.Entities.AddRange(engineRegions);
		results.Entities.AddRange(responses.Values);

		return results;
	}

	/// <summary>
	/// Matches each engine spatial element to a source element by Id, and then to a parsed region
	/// by that element's name. An EngineRegion is emitted only when the region's bounding box
	/// bottom or top differs from the engine polygon. Regions dropped earlier, such as short or
	/// faceless ones, cannot be matched.
	/// </summary>
	private static List<EngineRegion> ParseEngineSpatialElements(
		List<WarpEngineSpatialElement> engineRegions, 
		List<WarpSpatialElement> revitRegions, 
		Dictionary<string, Region> lookup)
	{
		List<EngineRegion> results = [];
		foreach (WarpEngineSpatialElement corrected in engineRegions)
		{
			// Find the one with the same Id
			WarpSpatialElement? revitRegion = revitRegions.FirstOrDefault(x => x.Id == corrected.Id);
			if (revitRegion != null && lookup.ContainsKey(revitRegion.Name))
			{
				var region = lookup[revitRegion.Name];
				var designerRegionFloor = region.GetFloor();
				if (designerRegionFloor != null && corrected.Polygon != null)
				{
					// Compare positions
					var boundingBox = region.BoundingBox();
					// The bottom comes from the first polygon vertex's Z and falls back to the box
					// minimum. For example, a box spanning Z 0 to 10 with ZTop 9 differs at the
					// top and yields an EngineRegion with the polygon vertices and a top of 9.
					double bottomInRevit = corrected.Polygon.Verts.FirstOrDefault()?.Z ?? boundingBox.Min.Z;
					float topInRevit = corrected.ZTop;

					if (false == (boundingBox.Min.Z.NearlyEqual(bottomInRevit)
						&& boundingBox.Max.Z.NearlyEqual(topInRevit)))
					{
						// DIFFERENT!!!
						var verts = corrected.Polygon.Verts.Select(x => WarpUtils.ToXYZ(x)).ToArray();
						var engineRoom = new EngineRegion(region, verts, corrected.ZTop);
						results.Add(engineRoom);
					}              
				}
			}
		}
		return results;
	}


	/// <summary>
	/// Each linked document swaps in its own transform before its dictionaries and elements are
	/// processed. Because the dictionaries are written by source id, a linked entry with the same
	/// id replaces the main document's entry.
	/// </summary>
	private void ParseLinkedDocuments(List<WarpRevitDocument> linked)
	{
		foreach (var doc in linked)
		{
			documentTransform = doc.Metadata.Transform;
			AddCategoryDictionary(doc.Categories, doc.CategoryCalcOverrides);
			AddMaterialDictionary(doc.Materials);
			AddElementDefinitionDictionary(doc.ElementDefinitions);
			AddLevelDictionary(doc.Levels);
			foreach (WarpElement element in doc.Elements)
			{
				ParseElement(element);
			}
		}
	}

	/// <summary>
	/// Recreates each Warp calc grid as a designer CalcGrid. It copies display settings, criteria
	/// and masking boundaries, generates points, loads per-scene values and sets per-scene states.
	/// A grid that throws at any step is reported as an error and left out.
	/// </summary>
	private Warp.Results<CalcGrid> ParseGrids(List<WarpCalcGrid> warpGrids, WarpSceneDefinition? activeSceneDefinition = null)
	{
		var scenes = projectData.GetEntityType<SceneDefinition>().ToArray();
		// Reads the scene that ParseScenes activated. When no scene is active, the grid's active
		// scene is Guid.Empty.
		var activeScene = sceneManager.GetActiveScene();

		Warp.Results<CalcGrid> results = new() { Name = "Calc Grids" };
		foreach (WarpCalcGrid warpGrid in warpGrids)
		{
			try
			{
				CalcGrid grid = CalcGrid.CreateCalcGrid(
					warpGrid.VertsXY.Select(v => WarpUtils.ToXY(v)).ToList(),
					WarpUtils.ToXYZ(warpGrid.Basepoint),
					WarpUtils.ToOrientationMatrix(warpGrid.Orientation),
					warpGrid.GridOrientationDegrees,
					this.drawingId);

				grid.Label = warpGrid.Label;
				grid.Detail = warpGrid.Detail;
				grid.ShowPoints = warpGrid.ShowPoints;
				grid.ShowValues = warpGrid.ShowValues;
				grid.ShowSummary = warpGrid.ShowSummary;
				grid.ShowHeatmap = warpGrid.ShowHeatMap;
				grid.Color = Color.FromArgb(warpGrid.Color.Red, warpGrid.Color.Green, warpGrid.Color.Blue);
				grid.DisplayPrecision = warpGrid.DisplayPrecision;
				grid.TextSize = warpGrid.TextSize;
				grid.ColumnSpacing = warpGrid.ColumnSpacing;
				grid.RowSpacing = warpGrid.RowSpacing;
				grid.GridCenter = WarpUtils.ToXY(warpGrid.GridCenter);
				grid.SummaryOffset = WarpUtils.ToXY(warpGrid.SummaryOffset);
				grid.ParentRegionId = warpGrid.ParentRegionId;
				// Visible only if the active scene lists the grid's Guid. With no active scene
				// definition, the grid is visible.
				grid.IsVisible = activeSceneDefinition?.IncludedCalcAreas.Contains(warpGrid.Guid) ?? true;

				grid.HostGuid = Guid.Empty;
				grid.LevelGuid = Guid.Empty;

				// Any displayed value type other than the three listed maps to Percent.
				var calcType = warpGrid.DisplayedValues switch
				{
					PointValueTypes.MAINTAINED => CalcValueType.Maintained,
					PointValueTypes.ADDITIONAL_DAYLIGHT => CalcValueType.AdditionalDaylight,
					PointValueTypes.NOMINAL => CalcValueType.Nominal,
					_ => CalcValueType.Percent
				};
				grid.SetActiveScene(activeScene?.Id ?? Guid.Empty, calcType);

				grid.Criteria = new(warpGrid.Criteria.Average)
				{
					Minimum = warpGrid.Criteria.Minimum,
					Maximum = warpGrid.Criteria.Maximum,
					AveMinRatio = warpGrid.Criteria.AveMinRatio,
					MaxMinRatio = warpGrid.Criteria.MaxMinRatio,
					AverageEnabled = warpGrid.Criteria.AverageEnabled,
					MinimumEnabled = warpGrid.Criteria.MinimumEnabled,
					MaximumEnabled = warpGrid.Criteria.MaximumEnabled,
					AveMinRatioEnabled = warpGrid.Criteria.AveMinRatioEnabled,
					MaxMinRatioEnabled = warpGrid.Criteria.MaxMinRatioEnabled
				};

				foreach (var boundary in warpGrid.MaskingBoundaries)
				{
					grid.AddMaskingBoundary(boundary.Boundary.Select(v => WarpUtils.ToXY(v)).ToArray());
				}
				// Points are generated after the masking boundaries are added and before
				// SetGridCalcValues assigns values to them.
				grid.GenerateCalcPoints();

				SetGridCalcValues(grid, warpGrid, scenes);

				// Only SIMULATION_UNSOLVED counts as not calculated. Every other status maps to
				// Calculated.
				var dict = warpGrid.CalcStatusSceneMap
					.ToDictionary(kvp => kvp.Key, kvp => kvp.Value switch { CalcStatus.SIMULATION_UNSOLVED => CalculationState.NotCalculated, _ => CalculationState.Calculated });
				grid.SetRoundtripScenesState(dict);

				// The grid is duplicated with warpGrid.Guid. ParseEngineResults later passes that
				// same Guid to GetEntity to find the grid.
				results.Entities.Add(grid.Duplicate(warpGrid.Guid) as CalcGrid);
			}
			catch
			{
				results.Errors.Add($"Failed to parse Calc Grid: {warpGrid.Label}");
			}
			results.ProcessedCount++;
		}
		return results;
	}

	/// <summary>
	/// Builds product definitions keyed by the luminaire's Guid. Definitions with a Shape parameter
	/// equal to ProductShape.Revit become Revit luminaires that use only their own photometry. All
	/// others go to CreateRoundtripLuminaire with every photometry and alternate, and a null result
	/// there is skipped without an error.
	/// </summary>
	private Warp.Result<Dictionary<Guid, BaseProductDefinition>> ParseLuminaireDefinitions(
		List<WarpLuminaireDefinition> definitions,
		List<WarpPhotometricData> photoms,
		List<WarpLuminaireDefinition> alternates,
		Dictionary<long, Category> categories)
	{
		var factory = new ProductDefinitionFactory(projectData);
		Dictionary<Guid, BaseProductDefinition> response = [];
		Warp.Result<Dictionary<Guid, BaseProductDefinition>> results = new() { Name = "Product Definitions" };
		foreach (var luminaire in definitions)
		{
			try
			{
				var photomInstanceGuids = luminaire.PhotometryInstances.Select(p => p.PhotometryGuid).ToList();
				var photom = photoms.Where(def => photomInstanceGuids.Exists(guid => guid == def.Guid)).ToList();
				List<WarpLuminaireDefinition> alts = alternates;

				Guid? categoryId = null;
				if (categories.ContainsKey(LightingFixturesCategoryId))
				{
					categoryId = categories[LightingFixturesCategoryId].Id;
				}
				BaseProductDefinition? designer = null;
				// If it has RevitLuminaireShape 6, treat it as a RevitLuminaire
				if (luminaire.Components.Any(c => c.LuminaireParameters.Find(p => p.Name == "Shape" && p.StringValue == ProductShape.Revit.ToString()) != null))
				{
					designer = factory.CreateRevitLuminaire(luminaire, photom, categoryId, false);
					// Dictionary.Add throws on a repeated luminaire Guid. The catch below then
					// records that definition as failed.
					response.Add(luminaire.Guid, designer.Duplicate(luminaire.Guid) as BaseProductDefinition);
				}
				else
				{
					designer = factory.CreateRoundtripLuminaire(luminaire, photoms, alts, categoryId);
					if (designer != null)
					{
						response.Add(luminaire.Guid, designer.Duplicate(luminaire.Guid) as BaseProductDefinition);
					}
				}
			}
			catch
			{
				results.Errors.Add($"Failed to parse Luminaire Definition: {luminaire.Label}");
			}
			results.ProcessedCount++;
		}
		results.Entity = response;
		return results;
	}

	/// <summary>
	/// Only regions of the default WarpRegionType are converted. Other types are skipped without
	/// being counted. ProcessedCount rises only when CreateRegion succeeds.
	/// </summary>
	private Warp.Results<Region> ParseUserRegions(List<WarpRegion> regions)
	{
		Warp.Results<Region> results = new() { Name = "User Regions" };
		foreach (WarpRegion region in regions)
		{
			if (region.RegionType != default(WarpRegionType))
			{
				// Only regions of the default type are calculated for now
				continue;
			}
			try
			{
				UserRegion userRegion = UserRegion.CreateRegion(region.Perimeter.Select(p => WarpUtils.ToXYZ(p)).ToArray(),
					region.Height,
					this.drawingId,
					region.Name);
				results.Entities.Add(userRegion);
				results.ProcessedCount++;
			}
			catch
			{
				results.Errors.Add($"Failed to parse User Region: {region.Name}");
			}
		}
		return results;
	}

	/// <summary>
	/// Rebuilds each arrangement: it resolves the product definition, layout strategy, optional
	/// room and level, gathers its placed instances, and calls Generate. It also returns every
	/// instance Guid claimed by arrangements, which ParseLuminaireInstances skips.
	/// </summary>
	private (Warp.Results<Arrangement> area, List<Guid> perimeterGuids) ParseArrangements(
		List<WarpArrangement> arrangements,
		List<WarpLuminaireInstance> instances,
		Dictionary<Guid, BaseProductDefinition> prodDefs,
		List<WarpRegion> regions,
		ProjectSettings projectSettings,
		List<Region> parsedRegions,
		WarpSceneDefinition? activeSceneDefinition = null)
	{
		Warp.Results<Arrangement> area = new() { Name = "Arrangements" };
		RoomReflectanceInferrer? reflectanceInferrer = null;

		List<Guid> perimeterGuids = [];
		foreach (WarpArrangement warpArrangement in arrangements)
		{
			try
			{
				// Counted before validation, so arrangements that fail or are skipped still add to
				// ProcessedCount.
				area.ProcessedCount++;
				if (warpArrangement.Settings == null)
				{
					area.Errors.Add($"Arrangement missing setting: {warpArrangement.Name}");
					continue;
				}
				if (!warpArrangement.Settings.ProductDefinitionId.HasValue)
				{
					area.Errors.Add($"Arrangement missing product definition: {warpArrangement.Name}");
					continue;
				}
				// The indexer throws when the id was never parsed. The outer catch turns that into
				// a "Failed to parse Arrangement" error.
				BaseProductDefinition prodDef = prodDefs[warpArrangement.Settings.ProductDefinitionId.Value];
				if (prodDef == null)
				{
					area.Errors.Add($"Arrangement product definition not parsed: {warpArrangement.Name}");
					continue;
				}

				// Defaults used for any layout name not matched below. kind changes only for "By
				// Spacing", so path, arc, circle, lumen and fallback layouts all keep
				// LayoutKind.ByQuantity.
				IArrangementStrategy strategy = new RectangularByQuantity();
				LayoutKind kind = LayoutKind.ByQuantity;

				// Rectanglar By Quantity
				// Rectanglar By Spacing

				// Path By Spacing
				// Path By Quantity

				// Arc By Spacing
				// Arc By Quantity
				// Circle By Quantity

				string layout = warpArrangement.LayoutName;

				if (string.IsNullOrEmpty(layout))
				{
					// We just have the settings because this came from 1.3, we have to infer
					layout = InferLayoutName(warpArrangement.Settings);
					if (layout == "Fallback")
					{
						// Clearing PreviousStrategyType for an inferred fallback layout means the
						// Settings built below carry no previous strategy.
						warpArrangement.Settings.PreviousStrategyType = null;
					}
				}

				if (layout == "By Quantity")
				{
					strategy = new RectangularByQuantity();
					kind = LayoutKind.ByQuantity;
				}
				else if (layout == "By Spacing")
				{
					strategy = new RectangularBySpacing();
					kind = LayoutKind.BySpacing;
				}
				else if (layout == "Path By Spacing")
				{
					strategy = new PathBySpacing();
				}
				else if (layout == "Path By Quantity")
				{
					strategy = new PathByQuantity();
				}
				else if (layout == "Arc By Spacing")
				{
					strategy = new ArcBySpacing();
				}
				else if (layout == "Arc By Quantity")
				{
					strategy = new ArcByQuantity();
				}
				else if (layout == "Circle By Quantity")
				{
					strategy = new CircleByQuantity();
				}
				else if (layout == "Lumen Method")
				{
					strategy = new SmartLayoutEngine();
				}
				else if (layout == "Fallback")
				{
					strategy = new FallbackStrategy();
				}

				ProductInsert strategyInsert = new(this.drawingId)
				{
					ProductDefinitionId = prodDef.Id,
					BlockDefinition = prodDef.Symbol
				};
				Region? arrangementRegion = null;
				if (warpArrangement.Settings.RegionId.HasValue)
				{
					// Then we need to find the Region that Lighting Calc created for this region,
					//  by using the revit id of the region
					long? revitId = regions.Find(r => r.DesignerRegionGuid == warpArrangement.Settings.RegionId.Value)?.RevitSpatialElementId;
					if (revitId.HasValue)
					{
						// Then we can find the spatial element
						arrangementRegion = parsedRegions.Find(r => r.RevitSpatialElementId == revitId.Value);
					}
					if (arrangementRegion == null)
					{
						// Then there's a problem
						area.Errors.Add($"Arrangement region not found: {warpArrangement.Name}");
						continue;
					}
				}

				// The arrangement's instance Guids are claimed here, before the per-instance loop
				// and Generate. ParseLuminaireInstances skips them whatever happens afterwards.
				perimeterGuids.AddRange(warpArrangement.Instances);

				// Let's try to find the level
				Level? level = null;
				if (warpArrangement.Settings.LevelId != NoLevelId && levelLookup.TryGetValue(warpArrangement.Settings.LevelId, out Level lvl))
				{
					level = lvl;
				}

				List<ArrangementInstance> arrInstances = new();
				// Instances missing from the list or lacking a Transform are left out. An instance
				// that uses a different, parsed definition keeps that definition's label, symbol
				// and photometric web as overrides.
				foreach (Guid instanceGuid in warpArrangement.Instances)
				{
					// Find this instance from the arrangement's instances
					WarpLuminaireInstance? foundI = instances.FirstOrDefault(i => i.Guid == instanceGuid);
					if (foundI != null && foundI.Transform != null)
					{
						var foundOrientation = WarpUtils.ToOrientationMatrix(foundI.Transform);
						string? overrideLabel = null;
						BlockDefinition? overrideSymbol = null;
						BlockDefinition? overridePhotom = null;
						if (foundI.LuminaireDefinitionGuid != prodDef.Id)
						{
							if (prodDefs.TryGetValue(foundI.LuminaireDefinitionGuid, out var laternatePD))
							{
								overrideLabel = laternatePD.Label;
								overrideSymbol = laternatePD.Symbol;
								overridePhotom = laternatePD.PhotometricWeb;
							}
						}
						arrInstances.Add(new ArrangementInstance(WarpUtils.ToXYZ(foundI.Transform.Origin),
							foundOrientation.OrientationDegrees,
							foundOrientation.TiltDegrees,
							foundOrientation.RollDegrees,
							foundI.LuminaireDefinitionGuid,
							overrideLabel,
							overrideSymbol,
							overridePhotom
							));
					}
				}

				Arrangement arrangement = new(strategy, this.drawingId)
				{
					Perimeter = warpArrangement.Perimeter.Select(p => WarpUtils.ToXYZ(p)).ToArray(),
					Source = strategyInsert
				};
				// Visible when the active scene includes the product definition. With no active
				// scene definition, the arrangement is visible.
				arrangement.IsVisible = activeSceneDefinition?.IncludedLuminaireDefinitionSettings.ContainsKey(prodDef.Id) ?? true;

				Settings settings = new()
				{
					RoomId = arrangementRegion?.Id,
					QuantityRow = warpArrangement.Settings.QuantityRow,
					QuantityColumn = warpArrangement.Settings.QuantityColumn,
					SpacingColumn = warpArrangement.Settings.SpacingColumn,
					SpacingRow = warpArrangement.Settings.SpacingRow,
					RectangularLayout = kind,
					Positioning = (PositionKind)warpArrangement.Settings.Positioning,
					ProductDefinitionId = prodDef.Id,
					SuspensionLength = warpArrangement.Settings.SuspensionLength,
					MountingHeight = warpArrangement.Settings.MountingHeight,
					WorkplaneHeight = warpArrangement.Settings.WorkplaneHeight,
					AverageIlluminance = warpArrangement.Settings.AverageIlluminance,
					Orientation = warpArrangement.Settings.Orientation,
					Pt1 = WarpUtils.ToXYZ(warpArrangement.Settings.Pt1),
					Pt2 = WarpUtils.ToXYZ(warpArrangement.Settings.Pt2),
					Pt3 = WarpUtils.ToXYZ(warpArrangement.Settings.Pt3),
					ShowProductTags = projectSettings == null ? warpArrangement.Settings.ShowProductTags : projectSettings.LuminaireLabels,
					LevelId = level?.Id ?? Guid.Empty,
					CeilingGrid = (CeilingGridKind)warpArrangement.Settings.CeilingGrid,
					DesignQuantity = warpArrangement.Settings.DesignQuantity,
					LightingPowerDensity = warpArrangement.Settings.LightingPowerDensity,
					PreviousStrategyType = warpArrangement.Settings.PreviousStrategyType,
					GridX = WarpUtils.ToXYZNullable(warpArrangement.Settings.GridX),
					GridY = WarpUtils.ToXYZNullable(warpArrangement.Settings.GridY),
					GridIntersection = WarpUtils.ToXYZNullable(warpArrangement.Settings.GridIntersection),
					PathPoints = warpArrangement.Settings.PathPoints?.Select(x => WarpUtils.ToXYZ(x)).ToArray(),
					CenterAlongPath = warpArrangement.Settings?.CenterAlongPath ?? false,
					OrientToPath = warpArrangement.Settings?.OrientToPath ?? false,
					ArcStart = WarpUtils.ToXYZNullable(warpArrangement.Settings?.ArcStart),
					ArcEnd = WarpUtils.ToXYZNullable(warpArrangement.Settings?.ArcEnd),
					ArcTangentPt = WarpUtils.ToXYZNullable(warpArrangement.Settings?.ArcTangentPt),
					CircleCenter = WarpUtils.ToXYZNullable(warpArrangement.Settings?.CircleCenter),
					CircleEdgePt = WarpUtils.ToXYZNullable(warpArrangement.Settings?.CircleEdgePt)
				};
				arrangement.Settings = settings;

				// If this arrangement doesn't have a reflectance inferrer and has an illuminance, create one
				if (reflectanceInferrer == null && arrangement.Settings.AverageIlluminance is > 0)
				{
					reflectanceInferrer = new(projectData,
						fileMaterials.Values.Concat<IMaterial>(fileOverrideMaterials.Values),
						revitEnts.Values);
				}

				arrangement.Generate(prodDef, arrangementRegion, null, arrInstances, reflectanceInferrer);
				area.Entities.Add(arrangement);
			}
			catch
			{
				area.Errors.Add($"Failed to parse Arrangement: {warpArrangement.Name}");
			}
		}
		return (area, perimeterGuids);
	}

	/// <summary>
	/// Chooses a layout name for settings that lack one. The checks run in a fixed order: lumen
	/// fields, then a recognised RectangularLayout kind, then circle, arc, path, and
	/// rectangular-with-quantities. For example, with no lumen values, an unlisted kind, all three
	/// arc points set and QuantityRow 3, the result is "Arc By Quantity". Rectangular points
	/// without quantities give "Fallback".
	/// </summary>
	internal static string InferLayoutName(WarpArrangementSettings settings)
	{
		// Lumen Method:
		// AverageIlluminance > 0
		// DesignQuantity > 0
		// LightingPowerDensity > 0
		if (HasLumenMethodFields(settings))
		{
			return "Lumen Method";
		}

		// LayoutKind.ByQuantity is not listed, so it maps to null and inference continues with the
		// field checks below.
		string? name = ((LayoutKind)settings.RectangularLayout) switch
		{
			LayoutKind.BySpacing => "By Spacing",
			LayoutKind.AlongPath => "Path By Spacing",
			LayoutKind.AlongPathQuantity => "Path By Quantity",
			LayoutKind.AlongArc => "Arc By Spacing",
			LayoutKind.AlongArcQuantity => "Arc By Quantity",
			LayoutKind.AlongCircleQuantity => "Circle By Quantity",
			_ => null
		};
		if (name != null)
		{
			return name;
		}

		// Circle By Quantity:
		// CircleCenter != null
		// CircleEdge != null
		if (HasCircleFields(settings))
		{
			return "Circle By Quantity";
		}

		// Arc By Spacing/Quantity:
		// ArcStart != null
		// ArcEnd != null
		// ArcTangentPt != null
		if (HasArcFields(settings))
		{
			return HasMultiQuantityField(settings) ? "Arc By Quantity" : "Arc By Spacing";
		}

		// Path By Spacing/Quantity
		// PathPoint != null && PathPoint.Count() > 1
		if (HasPathFields(settings))
		{
			return HasMultiQuantityField(settings) ? "Path By Quantity" : "Path By Spacing";
		}

		// Rectangular By Quantity
		// Pt1 != null
		// Pt2 != null
		// Pt3 != null
		// QuantityRow and/or QuantityColumn greater than 0
		if (HasRectangularFields(settings))
		{
			if (HasQuantityFields(settings))
			{
				return "By Quantity";
			}
		}

		return "Fallback";
	}

	/// <summary>
	/// The nullable `is &gt; 0` patterns are false for null, so an absent value never selects the
	/// lumen method.
	/// </summary>
	private static bool HasLumenMethodFields(WarpArrangementSettings settings)
		=> settings.AverageIlluminance is > 0 || settings.DesignQuantity > 0 || settings.LightingPowerDensity is > 0;

	private static bool HasQuantityFields(WarpArrangementSettings settings)
		=> settings.QuantityRow > 0 || settings.QuantityColumn > 0;
	/// <summary>
	/// Separates quantity from spacing variants. Row 1 with column 1 counts as spacing, while a row
	/// or column of 2 or more counts as quantity.
	/// </summary>
	private static bool HasMultiQuantityField(WarpArrangementSettings settings)
		=> settings.QuantityRow > 1 || settings.QuantityColumn > 1;

	/// <summary>
	/// Needs at least two path points. A null array yields a null comparison, which is false.
	/// </summary>
	private static bool HasPathFields(WarpArrangementSettings settings)
		=> settings.PathPoints?.Length > 1;

	private static bool HasArcFields(WarpArrangementSettings settings)
		=> settings.ArcStart != null
		&& settings.ArcEnd != null
		&& settings.ArcTangentPt != null;

	private static bool HasCircleFields(WarpArrangementSettings settings)
		=> settings.CircleCenter != null && settings.CircleEdgePt != null;

	private static bool HasRectangularFields(WarpArrangementSettings settings)
		=> settings.Pt1 != null
		&& settings.Pt2 != null
		&& settings.Pt3 != null;

	/// <summary>
	/// Creates a ProductInsert for each luminaire instance that no arrangement owns and whose
	/// definition was parsed. It resolves the host face, level and host-type edit flags. An
	/// instance is added only when it has a FamilyInstanceProperty.
	/// </summary>
	private static Warp.Results<ProductInsert> ParseLuminaireInstances(
		List<WarpLuminaireInstance> instances, 
		List<Guid> arrangementInstances, 
		Dictionary<Guid, BaseProductDefinition> definitions,
		ProjectSettings projectSettings,
		Guid drawingId,
		Dictionary<Guid, Mesh> revitEnts,
		Dictionary<long, Level> levelLookup,
		WarpSceneDefinition? activeSceneDefinition = null)
	{
		Warp.Results<ProductInsert> results = new() { Name = "Product Locations" };
		foreach (WarpLuminaireInstance instance in instances)
		{
			results.ProcessedCount++;
			try
			{
				if (arrangementInstances.Contains(instance.Guid))
				{
					// We want to ignore all instances that are parsed by arrangements
					continue;
				}
				if (definitions.TryGetValue(instance.LuminaireDefinitionGuid, out BaseProductDefinition? def) && def != null)
				{
					ProductInsert instanceInsert = new(drawingId)
					{
						RevitInstanceId = instance.ID,
						ProductDefinitionId = def.Id,
						Basepoint = WarpUtils.ToXYZ(instance.Transform.Origin),
						OrientationMatrix = WarpUtils.ToOrientationMatrix(instance.Transform),
						ShowTag = projectSettings?.LuminaireLabels ?? instance.ShowTag,
						IsRevitPlaceholder = def.HasProperty<RevitLuminaire>(),
						IsVisible = activeSceneDefinition?.IncludedLuminaireDefinitionSettings.ContainsKey(def.Id) ?? true
					};
					var prop = instance.FamilyInstanceProperty;
					if (prop != null)
					{
						instanceInsert.RevitLocationPoint = WarpUtils.ToXYZ(prop.LocationPoint);
						// Face Stable Representation Method
						//  This should be the first/best place for finding our host
						instanceInsert.RevitHostFaceStableRepresentationFallback = prop.FaceStableRepresentation;
						instanceInsert.ElevationFromLevel = prop.ElevationFromLevel;
						instanceInsert.IsMirrored = prop.IsMirrored;
						instanceInsert.RevitHostNameFallback = prop.HostName;

						// If we don't have our host by FSR, then try to find it
						if (!string.IsNullOrEmpty(prop.FaceStableRepresentation))
						{
							// Takes the first mesh whose face stable representation string equals
							// the instance's. A default KeyValuePair means no mesh matched.
							var big = revitEnts.FirstOrDefault(mesh => mesh.Value?.RevitHostFaceStableRepresentation == prop.FaceStableRepresentation);
							if (!big.Equals(default(KeyValuePair<Guid, DomainData.DrawingEntity.Mesh>)))
							{
								instanceInsert.HostGuid = big.Key;
							}
							else
							{
								results.Warnings.Add($"Could not find host face for luminaire instance: {instance.ID}");
							}
						}
						// Find Host the traditional way
						else if (prop.HostId > 0)
						{
							// Without a face representation, candidate meshes are those built from
							// the host element, and the first one that contains the location point
							// within 0.01 is chosen.
							var hostMeshes = revitEnts
								.Where(mesh => mesh.Value.RevitHostElementId == prop.HostId)
								.ToList();
							var ment = hostMeshes.Find(mesh => mesh.Value.PointIsInside(instanceInsert.RevitLocationPoint, 0.01));
							if (ment.Value != null && ment.Value != null)
							{
								instanceInsert.HostGuid = ment.Key;
							}
							else
							{
								results.Warnings.Add($"Could not find host for luminaire instance: {instance.ID}");
							}
						}

						// Set the intial level for the instance (attempt to), else fall back to null
						if (prop.ScheduleLevelId > 0)
						{
							if (levelLookup.TryGetValue(prop.ScheduleLevelId, out var level))
							{
								instanceInsert.LevelGuid = level.Id;
							}
							else
							{
								// Couldn't find the level and provided a level id, warning
								results.Warnings.Add($"Could not find schedule level: {instance.ID}");
							}
						}
						else if (prop.LevelId > 0)
						{
							if (levelLookup.TryGetValue(prop.LevelId, out var level))
							{
								instanceInsert.LevelGuid = level.Id;
							}
							else
							{
								results.Warnings.Add($"Could not find level: {instance.ID}");
							}
						}

						// This is the revitid of the host
						if (prop.HostId > 0)
						{
							instanceInsert.RevitHostElementIdFallback = prop.HostId;
						}
						instanceInsert.DefinitionRevitHostType = def.RevitHostType;
						// Ceiling hosts allow only level edits. Wall hosts allow elevation edits
						// but not level edits. Face or empty host types allow everything. Any
						// other type disables all three.
						if (def.RevitHostType == "Ceiling")
						{
							instanceInsert.ElevationFromLevelVisible = false;
							instanceInsert.ElevationFromLevelEditable = false;
							instanceInsert.LevelEditable = true;
						}
						else if (def.RevitHostType == "Wall")
						{
							instanceInsert.ElevationFromLevelVisible = true;
							instanceInsert.ElevationFromLevelEditable = true;
							instanceInsert.LevelEditable = false;
						}
						else if (def.RevitHostType == "Face" || def.RevitHostType == "")
						{
							instanceInsert.ElevationFromLevelVisible = true;
							instanceInsert.ElevationFromLevelEditable = true;
							instanceInsert.LevelEditable = true;
						}
						else
						{
							// Type Unknown
							instanceInsert.ElevationFromLevelVisible = false;
							instanceInsert.ElevationFromLevelEditable = false;
							instanceInsert.LevelEditable = false;
						}
						results.Entities.Add(instanceInsert);
					}
				}
				else
				{
					results.Errors.Add($"Missing product definition: {instance.ID}");
				}
			}
			catch
			{
				results.Errors.Add($"Failed to parse Luminaire Instance: {instance.ID}");
			}
		}
		return results;
	}

	/// <summary>
	/// Rebuilds each scene through sceneManager and then activates the requested scene. Failures
	/// are recorded per scene and for activation. The returned EntityChange is empty, because the
	/// scenes are registered through sceneManager rather than through this change.
	/// </summary>
	private Warp.Result<EntityChange> ParseScenes(List<WarpSceneDefinition> scenes, Guid? activeScene)
	{
		Warp.Result<EntityChange> results = new() { Name = "Scenes" };
		EntityChange change = new("Parse Scenes");
		List<SceneDefinition> scenesDefinitions = [];
		foreach (WarpSceneDefinition ws in scenes)
		{
			try
			{
				// Only SceneMultiplier is carried over from each included luminaire setting.
				Dictionary<Guid, LuminaireParameters> lpDict = [];
				foreach (var entry in ws.IncludedLuminaireDefinitionSettings)
				{
					lpDict.Add(entry.Key, new()
					{
						SceneMultiplier = entry.Value.SceneMultiplier
					});
				}
				var calcType = ws.DisplayValues switch
				{
					PointValueTypes.MAINTAINED => CalcValueType.Maintained,
					PointValueTypes.ADDITIONAL_DAYLIGHT => CalcValueType.AdditionalDaylight,
					PointValueTypes.NOMINAL => CalcValueType.Nominal,
					_ => CalcValueType.Percent,
				};

				// The scene is marked as roundtrip only when the Warp calc type is Roundtrip.
				SceneDefinition ds = SceneDefinition.CreateScene(ws.Id, ws.Name, ws.IsDefault, ws.IncludedCalcAreas, lpDict, calcType, ws.CalcType == WarpCalcType.Roundtrip);
				sceneManager.RestoreScene(ds, false);
				scenesDefinitions.Add(ds);
			}
			catch
			{
				results.Errors.Add($"Failed to parse Scene Definition: {ws.Name}");
			}
		}
		try
		{
			if (activeScene.HasValue)
			{
				sceneManager.SetActiveScene(activeScene.Value);
			}
		}
		catch {
			results.Errors.Add("Failed to set Active Scene");
		}

		results.Entity = change;
		return results;
	}

	/// <summary>
	/// Copies the file's project settings onto the existing ProjectSettings entity and returns it.
	/// Units are cast by their numeric enum values. When any input is null, it returns null and the
	/// settings are left unchanged.
	/// </summary>
	private ProjectSettings ParseProjectSettings(ProjectSettings settings, WarpSettings warpSettings)
	{
		if (settings != null && warpSettings != null && warpSettings.ProjectSettings != null) // This should always be the case.
		{
			settings.DefaultLLF = warpSettings.ProjectSettings.DefaultLLF;
			settings.GridDecimalPlaces = warpSettings.ProjectSettings.GridDecimalPlaces;
			settings.LuminaireShowWebs = warpSettings.ProjectSettings.LuminaireShowWebs;
			settings.GridShowPoints = warpSettings.ProjectSettings.GridShowPoints;
			settings.GridShowValues = warpSettings.ProjectSettings.GridShowValues;
			settings.GridShowHeatmap = warpSettings.ProjectSettings.GridShowHeatmap;
			settings.GridShowSummary = warpSettings.ProjectSettings.GridShowSummary;
			settings.LengthUnit = (Units.LengthUnit)warpSettings.ProjectSettings.LengthUnit;
			settings.IlluminanceUnit = (Units.IlluminanceUnit)warpSettings.ProjectSettings.IlluminanceUnit;
			settings.LuminaireLabels = warpSettings.ProjectSettings.LuminaireLabels;
			return settings;
		}
		return null;
	}

	/// <summary>
	/// Edges are hidden only for InArcProduction, Painting and RealisticPainting. Every other
	/// style, including unknown ones, shows edges.
	/// </summary>
	private static bool WarpToShowEdges(WarpDisplayStyle displayStyle)
	{
		switch (displayStyle)
		{
			case WarpDisplayStyle.HiddenLine:
				return true;
			case WarpDisplayStyle.Shading:
				return true;
			case WarpDisplayStyle.InArcProduction:
				return false;
			case WarpDisplayStyle.Rendering:
				return true;
			case WarpDisplayStyle.Painting:
				return false;
			case WarpDisplayStyle.RealisticPainting:
				return false;
			case WarpDisplayStyle.ShadingWithEdges:
				return true;
			case WarpDisplayStyle.LineArt:
				return true;
			default:
				return true;
		}
	}

	/// <summary>
	/// Each calc point holds values keyed by a scene string, and the keys are taken from the first
	/// point. For each key, the matching value from every point forms one array, so 3 points with
	/// two scene keys give two arrays of 3 values. Invalid arrays throw, keys that are not Guids
	/// are skipped, and a scene missing from the project uses Maintained.
	/// </summary>
	private static List<Guid> SetGridCalcValues(CalcGrid designerGrid, WarpCalcGrid warpGrid, SceneDefinition[] scenes)
	{
		List<Guid> output = [];

		var firstPoints = warpGrid.CalcPoints.FirstOrDefault()?.Value ?? [];
		foreach (string key in firstPoints.Keys)
		{
			var calcPointValuePerScene = warpGrid.CalcPoints.Select(x => x.Value[key]).ToArray();
			
			// Filter out illegal values if needed!
			
			if (!Validation.IsValid(calcPointValuePerScene))
			{
				throw new ArgumentException($"Invalid calc values for scene: {key}");
			}

			if (Guid.TryParse(key, out var sceneId))
			{
				var scene = scenes.FirstOrDefault(s => s.Id == sceneId);
				designerGrid.SetCalcPointValues(calcPointValuePerScene, sceneId, scene?.DisplayedValues ?? CalcValueType.Maintained);
				output.Add(sceneId);
			}
		}
		return output;
	}

	/// <summary>
	/// Parses one element's solids, nested instances, meshes and curves into the shared entity
	/// dictionaries. Each kind records its own errors, and these are merged into Errors once the
	/// element is done.
	/// </summary>
	private void ParseElement(WarpElement element)
	{
		Warp.Results<Mesh> geoSolids = new Warp.Results<Mesh>() { Name = "Element Solids" };
		foreach (WarpSolid solid in element.Geometries.Solids)
		{
			try
			{
				geoSolids.ProcessedCount++;
				geoSolids.Entities.AddRange(ParseSolid(element, solid));
			}
			catch
			{
				geoSolids.Errors.Add($"Failed to parse solid in element: {element.Id}");
			}
		}

		var geoInstances = new Warp.Results<Mesh>() { Name = "Element Instances" };
		foreach (WarpInstance instance in element.Geometries.Instances)
		{
			try
			{
				geoInstances.ProcessedCount++;
				if (UseInstances)
				{
					ParseInstanceAsInstance(element, instance);
				}
				else
				{
					ParseInstance(element, instance);
				}
			}
			catch
			{
				geoInstances.Errors.Add($"Failed to parse instance in element: {element.Id}");
			}
		}

		var geoMeshes = new Warp.Results<Mesh>() { Name = "Element Meshes" };
		foreach (WarpMesh mesh in element.Geometries.Meshes)
		{
			try
			{
				geoMeshes.ProcessedCount++;
				geoMeshes.Entities.AddRange(ParseMesh(element, mesh));
			}
			catch
			{
				geoMeshes.Errors.Add($"Failed to parse mesh in element: {element.Id}");
			}
		}

		var geoCurves = new Warp.Results<RevitPolyline3>() { Name = "Element Curves" };
		foreach (IWarpCurve curve in element.Geometries.Curves)
		{
			try
			{
				// Curves of elements whose category is unknown are skipped and not counted.
				if (categories.ContainsKey(element.CategoryId))
				{
					geoCurves.ProcessedCount++;
					RevitPolyline3? rp = ParseCurve(curve, fileCategories[element.CategoryId].Id);
					if (rp != null)
					{
						geoCurves.Entities.Add(rp);
					}
				}
			}
			catch
			{
				geoCurves.Errors.Add($"Failed to parse curve in element: {element.Id}");
			}
		}

		IResult[] values =
		[
			geoSolids,
			geoInstances,
			geoMeshes,
			geoCurves
		];

		Warnings = AppendWarning(Warnings, ProcessWarnings(values));
		Errors = AppendWarning(Errors, ProcessErrors(values));
	}

	/// <summary>
	/// Converts the curve and registers the polyline in revitLineEnts under the given category. A
	/// null return means the converted vertices were not valid.
	/// </summary>
	private RevitPolyline3? ParseCurve(IWarpCurve curve, Guid revitCategoryId)
	{
		RevitPolyline3? revitPolyline3 = GetRevitPolyline3(curve);
		if (revitPolyline3 != null)
		{
			revitPolyline3.RevitCategoryId = revitCategoryId;
			revitLineEnts.Add(revitPolyline3.Id, revitPolyline3);
		}
		return revitPolyline3;
	}

	/// <summary>
	/// Instance counterpart of ParseTextStatic. It also tags the text with a category and stores it
	/// in revitTextEnts.
	/// </summary>
	private void ParseText(WarpText warpText, Guid revitCategoryId)
	{
		RevitText revitText = new(warpText.Text, WarpUtils.ToXYZ(warpText.Position), drawingId);
		revitText.Properties.FontFamily = warpText.Property.FontName;
		revitText.Properties.FontHeight = warpText.Property.FontHeight;
		if (warpText.Property.BaseDirection != null)
		{
			revitText.Properties.BaseDirection = WarpUtils.ToXYZ(warpText.Property.BaseDirection);
		}
		if (warpText.Property.UpDirection != null)
		{
			revitText.Properties.UpDirection = WarpUtils.ToXYZ(warpText.Property.UpDirection);
		}
		revitText.Properties.Height = warpText.Property.Height;
		revitText.Properties.Width = warpText.Property.Width;
		revitText.Properties.IsBold = warpText.Property.IsBold;
		revitText.Properties.IsItalic = warpText.Property.IsItalic;
		revitText.Properties.IsUnderlined = warpText.Property.IsUnderlined;
		revitText.Properties.IsTransparent = warpText.Property.IsTransparent;
		revitText.Properties.VerticalAlignment = (VerticalAlignment)warpText.Property.VerticalAlignment;
		revitText.Properties.HorizontalAlignment = (HorizontalAlignment)warpText.Property.HorizontalAlignment;
		revitText.RevitCategoryId = revitCategoryId;
		revitTextEnts.Add(revitText.Id, revitText);
	}

	/// <summary>
	/// Stores the face as a filled mesh. The face's own color, if any, replaces any color set
	/// during conversion and is fully opaque.
	/// </summary>
	private void ParseFace(IWarpFace face, Guid revitCategoryId)
	{
		Mesh mesh = GetEntityFromElementFace(face);
		mesh.RevitCategoryId = revitCategoryId;
		mesh.IsDisplayFill = true;
		if (face.Color != null)
		{
			mesh.Color = Color.FromArgb(255, face.Color.Red, face.Color.Green, face.Color.Blue);
		}
		revitEnts.Add(mesh.Id, mesh);
	}

	/// <summary>
	/// Uses the worker methods, so definition geometry goes only into the BlockDefinition symbol
	/// and never into revitEnts or projectBounds. Nested instances inside the definition are not
	/// converted here.
	/// </summary>
	private List<Mesh> ParseDefinition(WarpElement element)
	{
		List<Mesh> results = [];
		foreach (WarpSolid solid in element.Geometries.Solids)
		{
			results.AddRange(ParseSolidWorker(element, solid));
		}
		foreach (WarpMesh mesh in element.Geometries.Meshes)
		{
			results.AddRange(ParseMeshWorker(element, mesh));
		}
		return results;
	}

	/// <summary>
	/// Registers each converted mesh and grows projectBounds. Worker meshes used for block
	/// definitions skip both steps.
	/// </summary>
	private List<Mesh> ParseMesh(WarpElement element, WarpMesh mesh)
	{
		List<Mesh> geos = ParseMeshWorker(element, mesh);
		foreach (var geo in geos)
		{
			revitEnts.Add(geo.Id, geo);
			projectBounds.Add(geo.Vertices);
		}
		return geos;
	}

	/// <summary>
	/// Material precedence: a known RevitMaterialId sets the material and its color. Otherwise the
	/// mesh starts with DefaultColor, then takes an override material keyed by ActiveMaterialID, or
	/// else a file material whose Id equals ActiveMaterialID. The active material is consulted only
	/// when the base material is unknown.
	/// </summary>
	private List<Mesh> ParseMeshWorker(WarpElement element, WarpMesh mesh)
	{
		if (mesh != null)
		{
			List<Mesh> meshes = GetEntityFromElementMesh(mesh);
			foreach (var designerMesh in meshes)
			{
				if (fileCategories.ContainsKey(element.CategoryId))
				{
					designerMesh.RevitCategoryId = fileCategories[element.CategoryId].Id;
				}
				if (fileMaterials.ContainsKey(mesh.RevitMaterialId))
				{
					designerMesh.RevitMaterialId = fileMaterials[mesh.RevitMaterialId].Id;
					designerMesh.Color = fileMaterials[mesh.RevitMaterialId].VisualColor;
				}
				else
				{
					designerMesh.Color = DefaultColor;
					if (fileOverrideMaterials.ContainsKey(mesh.ActiveMaterialID))
					{
						designerMesh.OverrideMaterialId = fileOverrideMaterials[mesh.ActiveMaterialID].Id;
						designerMesh.Color = fileOverrideMaterials[mesh.ActiveMaterialID].VisualColor;
					}
					else
					{
						var fileMaterial = fileMaterials.Values.FirstOrDefault(fileMat => fileMat.Id == mesh.ActiveMaterialID);
						if (fileMaterial != null && designerMesh.RevitMaterialId != fileMaterial.Id)
						{
							designerMesh.OverrideMaterialId = fileMaterial.Id;
							designerMesh.Color = fileMaterial.VisualColor;
						}
					}
				}
				SurfaceCount++;
			}
			return meshes;
		}
		return [];
	}

	/// <summary>
	/// Materials without a RevitId become OverrideMaterials keyed by VisualId. The others become
	/// Materials keyed by RevitId and are duplicated with the VisualId. Missing
	/// CalculatedReflectance defaults to 0.5, and missing Transmittance comes from Transparency /
	/// 100, so 40 becomes 0.4.
	/// </summary>
	private void AddMaterialDictionary(List<WarpMaterial> revitMaterials)
	{
		foreach (WarpMaterial warpMaterial in revitMaterials)
		{
			if (!warpMaterial.RevitId.HasValue)
			{
				this.fileOverrideMaterials[warpMaterial.VisualId] = new()
				{
					Name = warpMaterial.Name,
					Color = WarpUtils.ToColor(warpMaterial),
					VisualReflectance = new()
					{
						CalculatedReflectance = warpMaterial.CalculatedReflectance ?? 0.5F,
						UserReflectance = warpMaterial.Reflectance,
						Transmittance = warpMaterial.Transmittance ?? (warpMaterial.Transparency / 100f), // warp "transmittance" corresponds to revit "transparency".
						IsDiffuseTransmittance = !warpMaterial.IsImagePreserving
					}
				};
				this.fileOverrideMaterials[warpMaterial.VisualId] = fileOverrideMaterials[warpMaterial.VisualId].Duplicate(warpMaterial.VisualId) as OverrideMaterial;
			}
			else
			{
				this.materials[warpMaterial.RevitId.Value] = warpMaterial;
				fileMaterials[warpMaterial.RevitId.Value] = new Material()
				{
					RevitId = warpMaterial.RevitId.Value,
					Name = warpMaterial.Name,
					MaterialClass = warpMaterial.MaterialClass,
					Color = WarpUtils.ToColor(warpMaterial),
					Shininess = warpMaterial.Shininess,
					Transparency = warpMaterial.Transparency,
					Smoothness = warpMaterial.Smoothness,
					VisualReflectance = new()
					{
						CalculatedReflectance = warpMaterial.CalculatedReflectance ?? 0.5F,
						UserReflectance = warpMaterial.Reflectance,
						Transmittance = warpMaterial.Transmittance ?? (warpMaterial.Transparency / 100f), // warp "transmittance" corresponds to revit "transparency".
						IsDiffuseTransmittance = !warpMaterial.IsImagePreserving
					}
				};
				fileMaterials[warpMaterial.RevitId.Value] = fileMaterials[warpMaterial.RevitId.Value].Duplicate(warpMaterial.VisualId) as Material;
			}
		}
	}

	private void AddDocumentParameters(List<WarpParameterData> documentParameters)
	{
		PopulateMetadataFromParameters(metadata, documentParameters);
	}

	// Expose a static method to build view-dependent ProjectChange
	internal static EntityChange ParseViewElements(RevitViewDataResponse viewData, IProjectData projectData, Guid drawingId, IProgress<ProgressData> progress)
	{
		EntityChange change = new("View Elements") { IsUndoable = false };
		if (viewData.ViewElements.Count == 0)
		{
			return change;
		}
		var transform = WarpTransform.Identity();
		progress.Report(new ProgressData("Geometry...", .5f));

		List<BaseDrawingEntity> added = [];
		foreach (var viewElement in viewData.ViewElements)
		{
			foreach (IWarpCurve curve in viewElement.Curves)
			{
				RevitPolyline3? polyline = ParseCurveStatic(curve, transform, drawingId);
				if (polyline != null)
				{
					added.Add(polyline);
				}
			}
			foreach (WarpText textData in viewElement.Texts)
			{
				added.Add(ParseTextStatic(textData, drawingId));
			}
			foreach (IWarpFace face in viewElement.Faces)
			{
				added.Add(ParseFaceStatic(face, transform, drawingId));
			}
		}

		if (added.Count > 0)
		{
			change.TrackAdded(added.ToArray());
		}
		return change;
	}

	/// <summary>
	/// A line with both endpoints gives two vertices. An arc is sampled into 19 points, or 37 when
	/// it has no endpoints. The polyline is returned only when Polyline3.ValidVerticies accepts the
	/// vertices.
	/// </summary>
	private static RevitPolyline3? ParseCurveStatic(IWarpCurve curve, WarpTransform transform, Guid drawingId)
	{
		List<XYZ> vertices = [];
		if (curve is WarpLine wline && wline.EndPoint != null && wline.StartPoint != null)
		{
			vertices.Add(WarpUtils.ToXYZ(wline.StartPoint.TransformBy(transform)));
			vertices.Add(WarpUtils.ToXYZ(wline.EndPoint.TransformBy(transform)));
		}
		else if (curve is WarpArc warc)
		{
			var pointList = ConvertArcToPolyline(warc, 18)
				.Select(x => WarpUtils.ToWarpXYZ(x).TransformBy(transform));
			if (pointList.Any())
			{
				vertices.AddRange(pointList.Select(x => WarpUtils.ToXYZ(x)));
			}
		}
		if (Polyline3.ValidVerticies(vertices))
		{
			return new(vertices, drawingId);
		}
		return null;
	}

	private static RevitText ParseTextStatic(WarpText warpText, Guid drawingId)
	{
		RevitText revitText = new(warpText.Text, WarpUtils.ToXYZ(warpText.Position), drawingId);
		revitText.Properties.FontFamily = warpText.Property.FontName;
		revitText.Properties.FontHeight = warpText.Property.FontHeight;
		if (warpText.Property.BaseDirection != null)
		{
			revitText.Properties.BaseDirection = WarpUtils.ToXYZ(warpText.Property.BaseDirection);
		}
		if (warpText.Property.UpDirection != null)
		{
			revitText.Properties.UpDirection = WarpUtils.ToXYZ(warpText.Property.UpDirection);
		}
		revitText.Properties.Height = warpText.Property.Height;
		revitText.Properties.Width = warpText.Property.Width;
		revitText.Properties.IsBold = warpText.Property.IsBold;
		revitText.Properties.IsItalic = warpText.Property.IsItalic;
		revitText.Properties.IsUnderlined = warpText.Property.IsUnderlined;
		revitText.Properties.IsTransparent = warpText.Property.IsTransparent;
		revitText.Properties.VerticalAlignment = (VerticalAlignment)warpText.Property.VerticalAlignment;
		revitText.Properties.HorizontalAlignment = (HorizontalAlignment)warpText.Property.HorizontalAlignment;
		return revitText;
	}

	/// <summary>
	/// Static face conversion that uses the given transform rather than documentTransform, and sets
	/// no category.
	/// </summary>
	private static Mesh ParseFaceStatic(IWarpFace face, WarpTransform transform, Guid drawingId)
	{
		TempMesh mesh = WarpParser.ConvertFace(face, transform);
		Mesh result = WarpParser.CreateMesh(face, mesh, drawingId);
		result.IsDisplayFill = true;
		if (face.Color != null)
		{
			result.Color = Color.FromArgb(255, face.Color.Red, face.Color.Green, face.Color.Blue);
		}
		return result;
	}

	// Another important static method for parsing warp doc dictionaryies
	internal static void PopulateMetadataFromParameters(DomainData.Entity.RevitProperties.Metadata metadata, List<WarpParameterData> documentParameters)
	{
		// Build list of known metadata parameters

		Dictionary<string, Action<object>> setters = new()
		{
			// Known Project Info Metadata
			["Project Name"] = (object value) => { if (value is string v) metadata.ProjectName = v; },
			["Project Number"] = (object value) => { if (value is string v) metadata.ProjectNumber = v; },
			["Project Address"] = (object value) => { if (value is string v) metadata.ProjectAddress = v; },
			["Project Author"] = (object value) => { if (value is string v) metadata.ProjectAuthor = v; },
			["Project Building Name"] = (object value) => { if (value is string v) metadata.ProjectBuildingName = v; },
			["Project Organization Name"] = (object value) => { if (value is string v) metadata.ProjectOrganizationName = v; },
			["Project Organization Description"] = (object value) => { if (value is string v) metadata.ProjectOrganizationDescription = v; },
			["Project Issue Date"] = (object value) => { if (value is string v) metadata.ProjectIssueDate = v; },
			["Project Status"] = (object value) => { if (value is string v) metadata.ProjectStatus = v; },
			["Project Client Name"] = (object value) => { if (value is string v) metadata.ProjectClientName = v; },
			["Site Place Name"] = (object value) => { if (value is string v) metadata.SitePlaceName = v; },
			["Site Weather Station Name"] = (object value) => { if (value is string v) metadata.SiteWeatherLocationName = v; },
			["Site Latitude"] = (object value) => { if (value is double v) metadata.SiteLatitude = v; },
			["Site Longitude"] = (object value) => { if (value is double v) metadata.SiteLongitude = v; },
			["Site Elevation"] = (object value) => { if (value is double v) metadata.SiteElevation = v; },
			["Site Time Zone"] = (object value) => { if (value is double v) metadata.SiteTimeZone = v; },
			["Site Geo Coordinate System Id"] = (object value) => { if (value is string v) metadata.SiteGeoCoordinateSystemId = v; },
			["Revit Version Number"] = (object value) => { if (value is string v) metadata.RevitVersion = v; },
		};

		// Set known metadata values
		foreach (var paramData in documentParameters)
		{
			if (setters.TryGetValue(paramData.Name, out var setter))
			{
				var value = paramData.Value;
				if (value != null)
				{
					setter(value);
				}
			}
		}
	}

	/// <summary>
	/// Builds one designer Category per source category, keyed by RevitId. It defaults to displayed
	/// with the Use calculation setting. An override can change this: reflection-only hides the
	/// category, while IncludeAll and IncludeEmitter keep it displayed with EmitReflect or
	/// EmitOnly.
	/// </summary>
	private void AddCategoryDictionary(List<WarpCategory> revitCategories, Dictionary<Guid, WarpCategoryCalcOverride> categoryCalcOverrides)
	{
		foreach (WarpCategory warpCategory in revitCategories)
		{
			// Set defaults
			bool isDisplayed = true;
			Category.CalculationSetting calcSetting = Category.CalculationSetting.Use;

			// Apply override if available
			if (categoryCalcOverrides.TryGetValue(warpCategory.Guid, out WarpCategoryCalcOverride calcOverride))
			{
				switch (calcOverride)
				{
					case WarpCategoryCalcOverride.IncludeReflection_RevitRaytrace:
						isDisplayed = false;
						calcSetting = Category.CalculationSetting.ReflectOnly;
						break;
					case WarpCategoryCalcOverride.IncludeAll:
						isDisplayed = true;
						calcSetting = Category.CalculationSetting.EmitReflect;
						break;
					case WarpCategoryCalcOverride.IncludeEmitter:
						isDisplayed = true;
						calcSetting = Category.CalculationSetting.EmitOnly;
						break;
					default:
						break;
				}
			}

			// Store category
			categories[warpCategory.RevitId] = warpCategory;
			fileCategories[warpCategory.RevitId] = new Category(warpCategory.Guid)
			{
				Label = warpCategory.Name,
				NamedCategory = Category.CheckCategory(warpCategory.RevitId),
				IsDisplayed = isDisplayed,
				CalcSetting = calcSetting
			};
		}
	}
	/// <summary>
	/// A level with a repeated RevitId replaces the earlier one, including one from the main
	/// document when a linked document repeats the id.
	/// </summary>
	private void AddLevelDictionary(List<WarpLevel> revitLevels)
	{
		foreach (WarpLevel level in revitLevels)
		{
			levelLookup[level.RevitId] = new Level()
			{
				RevitId = level.RevitId,
				Elevation = level.Elevation,
				Name = level.Name
			};
		}
	}

	/// <summary>
	/// For each definition element, stores the raw element and a BlockDefinition whose symbol holds
	/// that element's solid and mesh geometry. The definition's category is set only if
	/// fileCategories already knows it, which is why categories are added first.
	/// </summary>
	private void AddElementDefinitionDictionary(List<WarpElement> revitElementDefinitions)
	{
		// Add to fileDefinitions
		foreach (WarpElement revitElementDefinition in revitElementDefinitions)
		{
			elementDefinitions[revitElementDefinition.Id] = revitElementDefinition;
			fileDefinitions[revitElementDefinition.Id] = new(drawingId)
			{
				IsBuildingDrawingEntity = true
			};
			var designers = ParseDefinition(revitElementDefinition);
			fileDefinitions[revitElementDefinition.Id].Name = revitElementDefinition.Name;
			fileDefinitions[revitElementDefinition.Id].AddToSymbol(designers.ToArray(), false);
			if (fileCategories.ContainsKey(revitElementDefinition.CategoryId))
			{
				fileDefinitions[revitElementDefinition.Id].RevitCategoryId = fileCategories[revitElementDefinition.CategoryId].Id;
			}
		}
	}

	/// <summary>
	/// Points are moved by documentTransform and then by the optional instance transform. Lines
	/// need both endpoints, and arcs are sampled with 18 segments. Null is returned when
	/// Polyline3.ValidVerticies rejects the vertex list.
	/// </summary>
	private RevitPolyline3? GetRevitPolyline3(IWarpCurve curve, WarpTransform? instance = null)
	{
		List<XYZ> vertices = [];
		if (curve is WarpLine wline && wline.EndPoint != null && wline.StartPoint != null)
		{
			var start = wline.StartPoint.TransformBy(documentTransform);
			if (instance != null)
			{
				start = start.TransformBy(instance);
			}
			vertices.Add(WarpUtils.ToXYZ(start));

			var end = wline.EndPoint.TransformBy(documentTransform);
			if (instance != null)
			{
				end = end.TransformBy(instance);
			}
			vertices.Add(WarpUtils.ToXYZ(end));
		}
		else if (curve is WarpArc warc)
		{
			var pointList = ConvertArcToPolyline(warc, 18)
				.Select(x => WarpUtils.ToWarpXYZ(x).TransformBy(documentTransform));
			if (instance != null)
			{
				pointList = pointList.Select(x => x.TransformBy(instance));
			}
			if (pointList.Any())
			{
				vertices.AddRange(pointList.Select(x => WarpUtils.ToXYZ(x)));
			}
		}
		if (Polyline3.ValidVerticies(vertices))
		{
			return new(vertices, drawingId);
		}
		return null;
	}

	/// <summary>
	/// Registers each face mesh from the solid and extends projectBounds with its vertices.
	/// </summary>
	private List<Mesh> ParseSolid(WarpElement element, WarpSolid solid)
	{
		List<Mesh> results = ParseSolidWorker(element, solid);
		foreach (var geo in results)
		{
			revitEnts.Add(geo.Id, geo);
			projectBounds.Add(geo.Vertices);
		}
		return results;
	}

	private List<Mesh> ParseSolidWorker(WarpElement element, WarpSolid solid)
	{
		// Solids are all of the faces grouped together, and for pieces of building context, we
		//  want to use the RevitCategoryId found at the Solid level, and every face shares this.
		List<Mesh> parsed = [];
		foreach (IWarpFace face in solid.Faces)
		{
			if (face.Mesh != null)
			{
				Mesh mesh = GetEntityFromElementFace(face, element.Id);
				if (fileCategories.ContainsKey(element.CategoryId))
				{
					mesh.RevitCategoryId = fileCategories[element.CategoryId].Id;
				}
				if (fileMaterials.ContainsKey(face.RevitMaterialId))
				{
					mesh.Color = fileMaterials[face.RevitMaterialId].VisualColor;
					mesh.RevitMaterialId = fileMaterials[face.RevitMaterialId].Id;
				}
				else
				{
					mesh.Color = DefaultColor;
				}
				// Set ActiveMaterial
				if (fileOverrideMaterials.ContainsKey(face.ActiveMaterialID))
				{
					mesh.OverrideMaterialId = fileOverrideMaterials[face.ActiveMaterialID].Id;
					mesh.Color = fileOverrideMaterials[face.ActiveMaterialID].VisualColor;
				}
				else
				{
					// The search is by designer Material Id. It applies only when that material
					// differs from the base material already assigned.
					var fileMaterial = fileMaterials.Values.FirstOrDefault(fileMat => fileMat.Id == face.ActiveMaterialID);
					if (fileMaterial != null && mesh.RevitMaterialId != fileMaterial.Id)
					{
						mesh.OverrideMaterialId = fileMaterial.Id;
						mesh.Color = fileMaterial.VisualColor;
					}
				}
				parsed.Add(mesh);
				SurfaceCount++;
			}
		}
		return parsed;
	}

	/// <summary>
	/// Flattens an instance into world-space meshes by recursing through nested definition
	/// instances with combined transforms. An unknown SymbolId throws, and ParseElement records the
	/// instance as failed. This path runs only when UseInstances is false.
	/// </summary>
	private void ParseInstance(WarpElement element, WarpInstance instance)
	{
		if (elementDefinitions.ContainsKey(instance.SymbolId))
		{
			WarpElement instanceElement = elementDefinitions[instance.SymbolId];
			foreach (WarpSolid definitionSolid in instanceElement.Geometries.Solids)
			{
				WarpSolid transformedSolid = definitionSolid;
				ParseSolidInstance(element, transformedSolid, instance);
			}
			foreach (WarpInstance definitionInstance in instanceElement.Geometries.Instances)
			{
				WarpInstance transformedInstance = new()
				{
					SymbolId = definitionInstance.SymbolId,
					Transform = instance.Transform.Multiply(definitionInstance.Transform)
				};
				ParseInstance(element, transformedInstance);
			}
			foreach (WarpMesh definitionMesh in instanceElement.Geometries.Meshes)
			{
				WarpMesh transformedMesh = definitionMesh;
				ParseMeshInstance(element, transformedMesh, instance);
			}
		}
		else
		{
			throw new FamilySymbolNotFoundException($"Can't find definition for: {instance.SymbolId}");
		}
	}

	/// <summary>
	/// Snaps values smaller than 1e-6 in magnitude to exactly 0. For example, 3e-7 becomes 0, while
	/// 2e-6 is kept.
	/// </summary>
	static double NearZero(double d)
	{
		if (Math.Abs(d) < 0.000001) return 0;
		return d;
	}

	static WarpXYZ NearZero(WarpXYZ xyz) => new(NearZero(xyz.X), NearZero(xyz.Y), NearZero(xyz.Z));
	/// <summary>
	/// Cleans the basis vectors and the origin, but keeps Determinant as it is.
	/// </summary>
	static WarpTransform NearZero(WarpTransform mat) => new()
	{
		BasisX = NearZero(mat.BasisX),
		BasisY = NearZero(mat.BasisY),
		BasisZ = NearZero(mat.BasisZ),
		Origin = NearZero(mat.Origin),
		Determinant = (mat.Determinant)
	};
	/// <summary>
	/// Both operands are cleaned before multiplying, so tiny floating residues in nested instance
	/// transforms do not carry into the combined transform.
	/// </summary>
	static WarpTransform Multiply(WarpTransform left, WarpTransform right)
	{
		left = NearZero(left);
		right = NearZero(right);
		return left.Multiply(right);
	}

	/// <summary>
	/// Adds one BlockInsert per instance whose definition has symbol geometry, with basepoint,
	/// orientation and scale (reflection included) taken from the instance transform. Nested
	/// definition instances become separate flat inserts with combined transforms. An unknown
	/// SymbolId throws.
	/// </summary>
	private void ParseInstanceAsInstance(WarpElement element, WarpInstance instance)
	{
		if (fileDefinitions.ContainsKey(instance.SymbolId))
		{
			var instanceElement = elementDefinitions[instance.SymbolId];
			var symbolDefinition = fileDefinitions[instance.SymbolId];
			if (symbolDefinition.Symbol.Any())
			{
				BlockInsert insert = new(drawingId)
				{
					IsBuildingDrawingEntity = symbolDefinition.IsBuildingDrawingEntity,
					BlockDefinition = symbolDefinition,
					Basepoint = WarpUtils.ToXYZ(instance.Transform.Origin),
					OrientationMatrix = WarpUtils.ToOrientationMatrix(NearZero(instance.Transform)),
				};
				var ss = WarpUtils.ToXYZ(instance.Transform.GetScaleWithReflection());
				// The transform is built after the basepoint and orientation are set, so that
				// BoundingBox on the next line reflects the placed geometry.
				insert.Transform = new(insert.Basepoint, insert.OrientationMatrix, ss);

				projectBounds.Add(insert.BoundingBox());
				revitInserts.Add(insert.Id, insert);
			}

			foreach (var definitionInstance in instanceElement.Geometries.Instances)
			{
				WarpInstance transformedInstance = new()
				{
					SymbolId = definitionInstance.SymbolId,
					Transform = Multiply(instance.Transform, definitionInstance.Transform)
				};
				ParseInstanceAsInstance(element, transformedInstance);
			}
		}
		else
		{
			throw new FamilySymbolNotFoundException($"Can't find definition for: {instance.SymbolId}");
		}
	}

	/// <summary>
	/// Expects element.CategoryId to be in fileCategories. If it is not, the indexer throws and the
	/// caller records the instance as failed. Material precedence matches ParseSolidWorker.
	/// </summary>
	private void ParseSolidInstance(WarpElement element, WarpSolid solid, WarpInstance instance)
	{
		foreach (IWarpFace face in solid.Faces)
		{
			if (face.Mesh != null)
			{
				Mesh designer = GetEntityFromElementInstanceFace(face, instance, element.Id);
				designer.RevitCategoryId = fileCategories[element.CategoryId].Id;
				if (fileMaterials.ContainsKey(face.RevitMaterialId))
				{
					designer.RevitMaterialId = fileMaterials[face.RevitMaterialId].Id;
					designer.Color = fileMaterials[face.RevitMaterialId].VisualColor;
				}
				else
				{
					designer.Color = DefaultColor;
				}
				if (fileOverrideMaterials.ContainsKey(face.ActiveMaterialID))
				{
					designer.OverrideMaterialId = fileOverrideMaterials[face.ActiveMaterialID].Id;
					designer.Color = fileOverrideMaterials[face.ActiveMaterialID].VisualColor;
				}
				else
				{
					var fileMaterial = fileMaterials.Values.FirstOrDefault(fileMat => fileMat.Id == face.ActiveMaterialID);
					if (fileMaterial != null && designer.RevitMaterialId != fileMaterial.Id)
					{
						designer.OverrideMaterialId = fileMaterial.Id;
						designer.Color = fileMaterial.VisualColor;
					}
				}
				SurfaceCount++;
				revitEnts.Add(designer.Id, designer);
			}
		}
	}

	/// <summary>
	/// Mesh counterpart of ParseSolidInstance. It follows the same category precondition and the
	/// same material precedence.
	/// </summary>
	private void ParseMeshInstance(WarpElement element, WarpMesh mesh, WarpInstance instance)
	{
		if (mesh != null)
		{
			List<Mesh> meshes = GetEntityFromInstanceMesh(mesh, instance);
			foreach (var designer in meshes)
			{
				designer.RevitCategoryId = fileCategories[element.CategoryId].Id;
				if (fileMaterials.ContainsKey(mesh.RevitMaterialId))
				{
					designer.Color = fileMaterials[mesh.RevitMaterialId].VisualColor;
					designer.RevitMaterialId = fileMaterials[mesh.RevitMaterialId].Id;
				}
				else
				{
					designer.Color = DefaultColor;
				}
				if (fileOverrideMaterials.ContainsKey(mesh.ActiveMaterialID))
				{
					designer.OverrideMaterialId = fileOverrideMaterials[mesh.ActiveMaterialID].Id;
					designer.Color = fileOverrideMaterials[mesh.ActiveMaterialID].VisualColor;
				}
				else
				{
					var fileMaterial = fileMaterials.Values.FirstOrDefault(fileMat => fileMat.Id == mesh.ActiveMaterialID);
					if (fileMaterial != null && designer.RevitMaterialId != fileMaterial.Id)
					{
						designer.OverrideMaterialId = fileMaterial.Id;
						designer.Color = fileMaterial.VisualColor;
					}
				}
				SurfaceCount++;
				revitEnts.Add(designer.Id, designer);
			}
		}
	}

	/// <summary>
	/// elementId defaults to -1 for faces that do not come from an element's solid, such as spatial
	/// element faces.
	/// </summary>
	private Mesh GetEntityFromElementFace(IWarpFace face, long elementId = -1)
	{
		var transform = this.documentTransform;
		TempMesh convertedMesh = WarpParser.ConvertFace(face, transform);
		return WarpParser.CreateMesh(face, convertedMesh, drawingId, elementId);
	}
	/// <summary>
	/// The mesh takes the TempMesh Id, which ConvertFace sets to the face Guid. It also keeps the
	/// host element id and face stable representation that ParseLuminaireInstances matches against.
	/// </summary>
	internal static Mesh CreateMesh(IWarpFace face, TempMesh mesh, Guid drawingId, long elementId = -1)
	{
		return new(mesh.Id, drawingId)
		{
			Vertices = mesh.Vertices.ToArray(),
			Normals = mesh.Normals.ToArray(),
			Indices = mesh.Indices.ToArray(),
			EdgeSegments = mesh.EdgeSegments,
			IsTwoSided = face.IsTwoSided,
			RevitHostElementId = elementId,
			RevitHostFaceStableRepresentation = face.FaceStableRepresentation
		};
	}

	private Mesh GetEntityFromElementInstanceFace(IWarpFace face, WarpInstance instance, long elementId = -1)
	{
		// The document transform is combined with the instance transform into one transform, and
		// that is applied to every vertex.
		WarpTransform transform = documentTransform.Multiply(instance.Transform);
		TempMesh convertedMesh = WarpParser.ConvertFace(face, transform);
		return WarpParser.CreateMesh(face, convertedMesh, drawingId, elementId);
	}

	/// <summary>
	/// Meshes from element mesh geometry are always marked two-sided, unlike faces, which take
	/// IsTwoSided from the source.
	/// </summary>
	private List<Mesh> GetEntityFromElementMesh(WarpMesh mesh)
	{
		WarpTransform transform = documentTransform;
		return WarpParser.ConvertMesh(mesh, transform)
			.Select(tempMesh =>
			{
				return new Mesh(tempMesh.Id, drawingId)
				{
					Vertices = tempMesh.Vertices.ToArray(),
					Normals = tempMesh.Normals.ToArray(),
					Indices = tempMesh.Indices.ToArray(),
					EdgeSegments = tempMesh.EdgeSegments,
					IsTwoSided = true,
				};
			}).ToList();
	}

	private List<Mesh> GetEntityFromInstanceMesh(WarpMesh mesh, WarpInstance instance)
	{
		WarpTransform transform = documentTransform.Multiply(instance.Transform);
		return WarpParser.ConvertMesh(mesh, transform)
			.Select(tempMesh =>
			{
				return new Mesh(tempMesh.Id, drawingId)
				{
					Vertices = tempMesh.Vertices.ToArray(),
					Normals = tempMesh.Normals.ToArray(),
					Indices = tempMesh.Indices.ToArray(),
					EdgeSegments = tempMesh.EdgeSegments,
					IsTwoSided = true,
				};
			}).ToList();
	}

	/// <summary>
	/// Transforms vertices, then fills normals according to the distribution. EachPoint needs one
	/// normal per vertex. OnePerFace needs exactly one normal, normalized and repeated per vertex.
	/// EachFacet is handed to ConvertFacetedMesh, which discards the vertices computed here. Any
	/// other distribution leaves Normals empty. A single edge from the outer boundary loop is
	/// attached when one exists.
	/// </summary>
	public static List<TempMesh> ConvertMesh(WarpMesh mesh, WarpTransform transform)
	{
		if (transform == null)
		{
			transform = WarpTransform.Identity();
		}
		var result = new TempMesh();
		var faces = new List<uint[]>();

		result.Id = mesh.Guid;
		foreach (WarpXYZ vertex in mesh.Vertices)
		{
			WarpXYZ wResult = vertex.TransformBy(transform);
			result.Vertices.Add(WarpUtils.ToXYZ(wResult));
		}
		if (mesh.NormalDistributions == WarpMeshNormalDistributions.EachPoint)
		{
			if (mesh.Vertices.Count != mesh.Normals.Count)
			{
				throw new ArgumentException("Mesh normals mismatch (At Each Point)");
			}

			result.Normals = mesh.Normals
				.Select(x => x.TransformBy(transform))
				.Select(x => WarpUtils.ToXYZ(x))
				.ToList();
		}
		else if (mesh.NormalDistributions == WarpMeshNormalDistributions.OnePerFace)
		{
			// there appears to be a 1-1 correspoendence between Mesh.Faces and Mesh.Normals.
			// However, Mesh.Faces and Mesh.FaceIndices have a variable length correspondence, where
			// each Mesh.FaceIndices[i] a list which varies in size. So, we can tell how many faces there are from
			// Mesh.Normals.
			if (mesh.Normals.Count != 1)
			{
				throw new ArgumentException("Mesh normals count 0 (One Per Face)");
			}

			XYZ normal = WarpUtils.ToXYZ(mesh.Normals[0].TransformBy(transform));
			normal.Normalize();
			foreach (WarpXYZ vertex in mesh.Vertices)
			{
				result.Normals.Add(normal);
			}
		}
		else if (mesh.NormalDistributions == WarpMeshNormalDistributions.EachFacet)
		{
			if (mesh.Triangles.Count != mesh.Normals.Count)
			{
				throw new ArgumentException("Mesh normals count unexpected (ON EACH FACET)");
			}
			return ConvertFacetedMesh(mesh, transform);
		}

		foreach (WarpTriangle triangle in mesh.Triangles)
		{
			faces.Add(triangle.Indices.ToArray());
			foreach (uint tindex in triangle.Indices)
			{
				result.Indices.Add((int)tindex);
			}
		}

		// Find Edge Boundary
		if (faces.Any())
		{
			List<int> perimiter = FindBoundaryLoop(faces);
			Edge eGeo = GetEdgePoints(result.Vertices, perimiter);
			if (eGeo.Vertices.Any())
			{
				result.EdgeSegments.Add(eGeo);
			}
		}
		return [result];
	}
	/// <summary>
	/// Splits a per-facet mesh into one TempMesh per distinct transformed normal, with vertices
	/// shared inside each group. For example, a square face made of two triangles with the same
	/// normal gives one group of four vertices when the shared corners compare equal. Each group
	/// gets its own boundary edge.
	/// </summary>
	public static List<TempMesh> ConvertFacetedMesh(WarpMesh mesh, WarpTransform transform)
	{
		if (transform == null)
		{
			transform = WarpTransform.Identity();
		}
		List<TempMesh> results = [];
		if (mesh.NormalDistributions == WarpMeshNormalDistributions.EachFacet)
		{
			if (mesh.Triangles.Count != mesh.Normals.Count)
			{
				throw new ArgumentException("Mesh normals count unexpected (ON EACH FACET)");
			}

			Dictionary<XYZ, TempMesh> meshesByNormal = new Dictionary<XYZ, TempMesh>();
			for (int i = 0; i < mesh.Triangles.Count; i++)
			{
				var normal = WarpUtils.ToXYZ(mesh.Normals[i].TransformBy(transform));
				// The lookup reuses an existing key that compares equal with ==, so later lookups
				// use that stored key.
				foreach (var key in meshesByNormal.Keys.ToList())
				{
					if (key == normal)
					{
						normal = key; break;
					}
				}
				if (!meshesByNormal.ContainsKey(normal))
				{
					meshesByNormal[normal] = new TempMesh();
				}
				var faceIndices = new List<uint>();
				foreach (var index in mesh.Triangles[i].Indices)
				{
					var point = WarpUtils.ToXYZ(mesh.Vertices[(int)index].TransformBy(transform));
					int vertexIndex = meshesByNormal[normal].Vertices.IndexOf(point);
					if (vertexIndex < 0)
					{
						meshesByNormal[normal].Vertices.Add(point);
						vertexIndex = meshesByNormal[normal].Vertices.Count - 1;
						// This stores the transformed normal direction: the grouping key is the
						// normal transformed as a point, so the origin is taken off again and the
						// result normalized.
						meshesByNormal[normal].Normals.Add(XYZ.Normalize(normal - WarpUtils.ToXYZ(transform.Origin)));
					}
					meshesByNormal[normal].Indices.Add(vertexIndex);
					faceIndices.Add((uint)vertexIndex);
				}
				// The face is recorded with group-local indices, which FindBoundaryLoop needs in
				// order to trace this group's outline.
				meshesByNormal[normal].Faces.Add(faceIndices.ToArray());
			}
			foreach (var meshGroup in meshesByNormal.Values)
			{
				if (meshGroup.Faces.Any())
				{
					List<int> perimeter = FindBoundaryLoop(meshGroup.Faces);
					var eGeo = GetEdgePoints(meshGroup.Vertices.ToList(), perimeter.ToList());
					if (eGeo.Vertices.Any())
					{
						meshGroup.EdgeSegments.Add(eGeo);
					}
				}
				results.Add(meshGroup);
			}
		}
		return results;
	}
	/// <summary>
	/// Transforms the face mesh vertices. OnePerFace computes a single normal from those vertices
	/// and repeats it once per vertex. EachPoint and EachFacet transform the stored normals. Any
	/// other distribution throws. Edge segments come from the face's edge loops under the same
	/// transform.
	/// </summary>
	public static TempMesh ConvertFace(IWarpFace face, WarpTransform? transform = null)
	{
		if (transform == null)
		{
			transform = WarpTransform.Identity();
		}

		var vs = new List<XYZ>();
		foreach (WarpXYZ vertex in face.Mesh.Vertices)
		{
			WarpXYZ wResult = vertex.TransformBy(transform);
			vs.Add(WarpUtils.ToXYZ(wResult));
		}
		var tris = new List<int>();
		var faces = new List<uint[]>();
		foreach (WarpTriangle triangle in face.Mesh.Triangles)
		{
			faces.Add(triangle.Indices.ToArray());
			foreach (uint tindex in triangle.Indices)
			{
				tris.Add((int)tindex);
			}
		}
		var ns = new List<XYZ>();
		if (face.Mesh.NormalDistributions == WarpMeshNormalDistributions.OnePerFace)
		{
			ns = Enumerable.Repeat(vs.ComputeNormal(), (vs.Count)).ToList();
		}
		else if (face.Mesh.NormalDistributions == WarpMeshNormalDistributions.EachPoint)
		{
			ns = face.Mesh.Normals
				.Select(x => x.TransformBy(transform))
				.Select(x => WarpUtils.ToXYZ(x)).ToList();
		}
		else if (face.Mesh.NormalDistributions == WarpMeshNormalDistributions.EachFacet)
		{
			ns = face.Mesh.Normals
				.Select(x => x.TransformBy(transform))
				.Select(x => WarpUtils.ToXYZ(x)).ToList();
		}
		else
		{
			throw new ArgumentException("Unknown normal distribution type");
		}
		var edges = GetEdges(face.Loops, transform);
		TempMesh mesh = new()
		{
			Id = face.Guid,
			Vertices = vs,
			Normals = ns,
			Indices = tris,
			Faces = faces,
			EdgeSegments = edges,
		};
		return mesh;
	}

	/// <summary>
	/// Returns numSegments + 1 points. Start and end angles are measured in the arc's X/Y frame,
	/// and 2π is added to the end when it falls below the start, so the sweep runs forward. For
	/// example, start 2.0 and end -2.0 give an end of about 4.28 and steps of about 0.127 over 18
	/// segments. Without endpoints it samples a full circle with twice the segments.
	/// </summary>
	private static List<XYZ> ConvertArcToPolyline(WarpArc arc, int numSegments)
	{
		List<XYZ> points = [];
		double angleStart, angleEnd;
		if (arc.StartPoint != null && arc.EndPoint != null)
		{
			angleStart = GetAngle(WarpUtils.ToXYZ(arc.Center), WarpUtils.ToXYZ(arc.StartPoint), WarpUtils.ToXYZ(arc.XDirection), WarpUtils.ToXYZ(arc.YDirection));
			angleEnd = GetAngle(WarpUtils.ToXYZ(arc.Center), WarpUtils.ToXYZ(arc.EndPoint), WarpUtils.ToXYZ(arc.XDirection), WarpUtils.ToXYZ(arc.YDirection));
			if (angleEnd < angleStart)
			{
				angleEnd += Math.PI * 2;
			}
		}
		else
		{
			angleStart = 0;
			angleEnd = Math.PI * 2;
			numSegments = 2 * numSegments;
		}
		double angleStep = (angleEnd - angleStart) / numSegments;

		for (int i = 0; i <= numSegments; i++)
		{
			double angle = angleStart + i * angleStep;
			XYZ pt = WarpUtils.ToXYZ(arc.Center) + arc.Radius * (Math.Cos(angle) * WarpUtils.ToXYZ(arc.XDirection) + Math.Sin(angle) * WarpUtils.ToXYZ(arc.YDirection));
			points.Add(pt);
		}

		return points;
	}

	/// <summary>
	/// Turns each edge loop into polylines. Connected curves accumulate into one Edge, and whenever
	/// a curve's first point differs from the last collected point, the current Edge is closed and
	/// a new one begins. Null loops are skipped, and each loop's remaining points form its final
	/// Edge.
	/// </summary>
	private static List<Edge> GetEdges(List<WarpEdgeLoop> loops, WarpTransform transform)
	{
		List<Edge> results = [];
		if (loops != null)
		{
			foreach (WarpEdgeLoop loop in loops)
			{
				if (loop != null)
				{
					List<XYZ> currentEdgeSegment = [];
					foreach (IWarpCurve curve in loop.Curves)
					{
						if (curve is WarpLine line && line.EndPoint != null && line.StartPoint != null)
						{
							if (currentEdgeSegment.Count == 0)
							{
								WarpXYZ start = line.StartPoint;
								if (transform != null)
								{
									start = start.TransformBy(transform);
								}
								currentEdgeSegment.Add(WarpUtils.ToXYZ(start));

								WarpXYZ end = line.EndPoint;
								if (transform != null)
								{
									end = end.TransformBy(transform);
								}
								currentEdgeSegment.Add(WarpUtils.ToXYZ(end));
							}
							else
							{
								WarpXYZ start = line.StartPoint;
								if (transform != null)
								{
									start = start.TransformBy(transform);
								}
								XYZ autoStarted = WarpUtils.ToXYZ(start);
								if (autoStarted != currentEdgeSegment[^1])
								{
									results.Add(new Edge(currentEdgeSegment.ToArray()));
									currentEdgeSegment.Clear();
									currentEdgeSegment.Add(autoStarted);
								}
								WarpXYZ end = line.EndPoint;
								if (transform != null)
								{
									end = end.TransformBy(transform);
								}
								currentEdgeSegment.Add(WarpUtils.ToXYZ(end));
							}
						}
						else if (curve is WarpArc arc)
						{
							var polyline = ConvertArcToPolyline(arc, 18)
								.Select(x => WarpUtils.ToWarpXYZ(x));
							if (transform != null)
							{
								polyline = polyline.Select(x => x.TransformBy(transform));
							}
							if (polyline.Any())
							{
								if (currentEdgeSegment.Count > 0 && WarpUtils.ToXYZ(polyline.First()) != currentEdgeSegment[^1])
								{
									results.Add(new Edge(currentEdgeSegment.ToArray()));
									currentEdgeSegment.Clear();
									currentEdgeSegment.AddRange(polyline.Select(x => WarpUtils.ToXYZ(x)));
								}
								else
								{
									currentEdgeSegment.AddRange(polyline.Select(x => WarpUtils.ToXYZ(x)));
								}
							}
						}
					}
					if (currentEdgeSegment.Count > 0)
					{
						results.Add(new Edge(currentEdgeSegment.ToArray()));
					}
				}
			}
		}
		return results;
	}

	/// <summary>
	/// Projects the offset from the center onto the two direction vectors and returns Atan2, which
	/// gives an angle in (-π, π].
	/// </summary>
	private static double GetAngle(XYZ center, XYZ point, XYZ xDirection, XYZ yDirection)
	{
		XYZ d = point - center;
		double x = XYZ.DotProduct(d, xDirection);
		double y = XYZ.DotProduct(d, yDirection);
		return Math.Atan2(y, x);
	}

	/// <summary>
	/// Boundary edges are those used by exactly one face. The walk starts at the first of them and
	/// greedily follows any remaining edge that touches the current end, in either direction. It
	/// stops when none connects, so only one loop is returned. For faces [0,1,2] and [0,2,3],
	/// starting at (0,1), the result is 0,1,2,3,0.
	/// </summary>
	private static List<int> FindBoundaryLoop(List<uint[]> faces)
	{
		// 1) Tally edges (unordered pairs)
		var edgeCount = new Dictionary<(int, int), int>();

		foreach (var f in faces)
		{
			for (int i = 0; i < f.Length; i++)
			{
				int a = (int)f[i];
				int b = (int)f[(i + 1) % f.Length];

				var key = (Math.Min(a, b), Math.Max(a, b));

				if (edgeCount.ContainsKey(key))
					edgeCount[key]++;
				else
					edgeCount[key] = 1;
			}
		}

		// 2) Collect boundary edges (appear exactly once)
		var boundary = new List<(int, int)>();
		foreach (var kv in edgeCount)
		{
			if (kv.Value == 1)
				boundary.Add(kv.Key);
		}

		var loop = new List<int>();
		if (boundary.Count == 0) return loop;

		// 3) Walk the boundary
		var first = boundary[0];
		loop.Add(first.Item1);
		loop.Add(first.Item2);
		boundary.Remove(first);

		HashSet<int> used = new HashSet<int> { first.Item1, first.Item2 };

		while (boundary.Count > 0)
		{
			bool stepped = false;

			for (int i = 0; i < boundary.Count; i++)
			{
				var e = boundary[i];

				// Forward step
				if (e.Item1 == loop[loop.Count - 1])
				{
					loop.Add(e.Item2);
					boundary.RemoveAt(i);
					used.Add(e.Item2);
					stepped = true;
					break;
				}

				// Backward step (reverse edge direction)
				if (e.Item2 == loop[loop.Count - 1])
				{
					loop.Add(e.Item1);
					boundary.RemoveAt(i);
					used.Add(e.Item1);
					stepped = true;
					break;
				}
			}

			// 4) Stop when no remaining boundary edge connects to the end of the loop
			if (!stepped)
				break;
		}

		return loop;
	}

	/// <summary>
	/// Maps loop indices to vertices and removes duplicates, so a closed loop such as 0,1,2,3,0
	/// gives four points. Fewer than two points yields an empty Edge, which callers skip.
	/// </summary>
	private static Edge GetEdgePoints(List<XYZ> vertices, List<int> indices)
	{
		List<XYZ> results = new List<XYZ>(indices.Count);

		foreach (var index in indices)
		{
			results.Add(vertices[index]);
		}

		results = results.Distinct().ToList();
		if (results.Count < 2)
		{
			return new Edge(Array.Empty<XYZ>());
		}

		return new Edge(results.ToArray());
	}
}
