using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.ObjectSnap.OnEntity;
using DomainLogic.Services;
using System.Drawing;
using System.Runtime.InteropServices;


namespace DomainLogic.DesignCommands
{
	/// <summary>
	///     Assigned to: cmdmanager.cs
	///     A command used to place a luminaire on a selected surface.
	/// </summary>
	internal class PlaceLuminaireOnSurface : BaseLuminaireCmd
	{
		private readonly List<XYZ> verticies = [];
		private Mesh? targetSurface = null;
		private XYZ targetNormal = new(0, 0, 1);
		private bool targetHasMultipleNormals = false;
		private BoundingBox? photometricBounds = null;

		/// <summary>
		/// </summary>
		public PlaceLuminaireOnSurface(IProjectData project, Guid drawingId)
			: base(project, drawingId)
		{
			Name = "placeluminaireonsurface";
			DisplayName = "Place On Surface";
			Description = "Place luminaire laying flat on a surface";
			Summary =
			"""
			Place Luminaire On Surface places luminaires onto any surface mesh in the drawing, including ceilings, sloped roofs, or custom geometry. Click a surface to select it, then click placement points on that surface.

			Luminaires are oriented perpendicular to the surface normal at each click, so fixtures on sloped surfaces automatically tilt to match the surface angle. An optional rotation offset can be set in the properties panel. Multiple placements can be made on the same surface in one session. Right-click or press Escape to end.
			""";
			var placeOnSurface = new PlaceOnSurface("Place Luminaire")
			{
				MountingHeight = 6,
				ProductDefinitionId = definition?.Id ?? Guid.Empty
			};
			/// set to selection mode if a productdefinition was passed in
			///
			if (definition != null) InputMode = InputMode.Selection;
			CanRightClickRepeat = true;

			//
			// Setup events
			//
			placeOnSurface.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;

			//
			// Setup properties
			//
			DefaultProperties = placeOnSurface;

			SelectableTypes = new List<Type> { typeof(Mesh) };
		}



		public override void RestoreCommandProperties(BaseCmdProperties props)
		{
			// The click handler is moved from the old property object to the new one, so the
			// button is never wired to both or to neither.
			if (DefaultProperties is PlaceOnSurface currentPlacement)
			{
				currentPlacement.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
			}
			base.RestoreCommandProperties(props);

			if (props is PlaceOnSurface placeProps)
			{
				placeProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
			}

			// Restored properties naming another product switch the definition, and the cached
			// preview is dropped so it is rebuilt from the new symbol.
			if (DefaultProperties is PlaceOnSurface placement &&
				placement.ProductDefinitionId != Guid.Empty &&
				(definition is null || definition.Id != placement.ProductDefinitionId))
			{
				previewDefinition = null;
				definition = project.GetEntity<BaseProductDefinition>(placement.ProductDefinitionId);
			}
		}

		/// <summary>
		///     Assigned to: cadfileloadhelper.cs,LoadView.razor.cs
		///     Event to notify the designer command that a file was selected.
		/// </summary>
		/// <param name="filePath">Path of file selected.</param>
		/// <param name="productFiles">Source product files.</param>
		/// <returns>Indication of if the file was successfully loaded.</returns>
		public override async Task<bool> FileSelected(string filePath, ProductFiles? productFiles = null)
		{
			var result = await base.FileSelected(filePath, productFiles);
			if (result)
			{
				InputMode = InputMode.Selection;
				OnStatusChanged(new DesignerCommandStatus("Select surface to place luminaire on"));
			}
			return result;
		}

		/// <summary>
		/// Builds the preview entities for the current pick
		/// </summary>
		/// <remarks>    /// Assigned to: designStateService.cs
		/// </remarks>
		/// <param name="point">The raw point data from the picking event.</param>
		/// <returns>The preview entity.</returns>
	public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
	{
		if (InputMode != InputMode.Basepoint) return new("Pick surface");

		//
		// Create Vertices so far
		//
		var verts = new List<XYZ>();
		var offset = 0.0;
		var orientation = 0.0;
		if (DefaultProperties is PlaceOnSurface props)
		{
			var mountingHeight = props.MountingHeight;
			offset = props.Offset;
			orientation = props.Orientation;
		}

		// Determine the snap point using the constrained data
		PickPointData data = OnTargetSnap(point);

		//
		// Create preview from results
		//
		var previewEntities = new List<IDrawingEntity>();
		// Points that neither snap onto the target surface nor come from an ortho or on-surface
		// pick get only the snap marker, not a luminaire preview.
		if (targetSurface is null ||
			(!data.PickEntityIDs.Contains(targetSurface.Id) &&
			data.PointType != PickPointType.ORTHO &&
			data.PointType != PickPointType.ON_SURFACE))
		{
			AddSnapPreview(ref previewEntities, data);
			return new("Left click to place more luminaires", previewEntities.ToArray());
		}
		verts.Add(data.Point);

		// Set the preview definition
		if (previewDefinition is null)
		{
			if (definition is not null)
			{
				var tempEntities = (definition.Symbol.Duplicate() as BlockDefinition).Symbol.ToArray();
				foreach (var entity in tempEntities)
				{
					// Polygons in the copied symbol get alpha 100 of 255, so the preview is drawn
					// semi-transparent.
					if ((entity as Polygon) is not null)
					{
						var poly = (Polygon)entity;
						poly.Color = Color.FromArgb(100, poly.Color);
					}
				}
				// photometricBoundary
				photometricBounds = new BoundingBox();
				var tempBounds = (from poly in definition.Symbol.Symbol.OfType<Polygon>()
								  select poly.BoundingBox()).ToArray();

				photometricBounds.Add(tempBounds);

				// create preview
				previewDefinition = new BlockDefinition(drawingId, tempEntities);
			}
			else
			{
				// Default symbol is bottom at 0 facing north
				previewDefinition = new BlockDefinition(drawingId,
					FallbackSymbol());
			}
		}

		// Maintain variable access to preview
		if (previewDefinition != null)
		{
			previewEntities.Add(previewDefinition);

			// Temporary make it such that all luminaires are attached to a surface
			if (targetSurface is not null)
			{

				// A flat surface keeps the single normal found when it was selected; only a
				// surface with several normals follows the normal under the cursor, and
				// targetNormal keeps the last one seen.
				if (targetHasMultipleNormals)
				{
					if (data.SurfaceNormal is not null)
					{
						targetNormal = data.SurfaceNormal.Value;
					}
				}
				// The symbol is lifted along the normal by the user offset plus its own height, so
				// the luminaire sits on the surface instead of sinking into it; offset 0.5 and
				// height 0.2 put the basepoint 0.7 out from the pick.
				var basepoint = data.Point + offset * targetNormal + previewDefinition.BoundingBox().Height * targetNormal;
				var matrix = GetOrientation(targetNormal, orientation);

				previewEntities.AddRange(from vert in verts
										 select new BlockInsert(drawingId)
										 {
											 Basepoint = basepoint,
											 BlockDefinition = previewDefinition,
											 OrientationMatrix = matrix
										 });

				// Surface preview is not for the mesh portion.
				// Its for flags and orientation helpers
				if (targetSurface.EdgeSegments is not null)
				{
					var edges = targetSurface.GetEdgeVertices();
					if (Polyline3.ValidVerticies(edges))
					{
						// For each line of the outside
						previewEntities.Add(new Polyline3(edges, drawingId)
						{
							Color = Color.Orange,
							Style = new LineStyle(2, LineStyle.DashPattern.Long)
						});
					}
				}
			}
		}
		AddSnapPreview(ref previewEntities, data);

		return new("Left click to place more luminaires", previewEntities.ToArray());
	}

		public override void Cancel()
		{
			ResetSnapSettings();
		}

		private void Execute()
		{
			ResetSnapSettings();

			// Success requires a product definition and at least one placement; placements made
			// with the fallback symbol only never reach CommitStep.
			if (definition != null && verticies.Count > 0)
			{
				OnEnded(new DesignerCommandResult { Status = "Placed lumianire", Success = true });
			}
			else
			{
				OnEnded(new DesignerCommandResult { Status = "No basepoints specified", Success = false, Entities = null });
			}
		}


		private void CommitStep(XYZ point, XYZ hitNormal)
		{
			if (definition != null && definition.Symbol != null)
			{
				if (DefaultProperties is PlaceOnSurface props && targetSurface is not null)
				{
					// The same offset-plus-height lift as in the preview, but along the normal of
					// the picked point; the orientation still uses targetNormal, which for a
					// multi-normal surface is the one last set by the preview.
					var offset = props.Offset * hitNormal + definition.Symbol.BoundingBox().Height * hitNormal;
					var change = new EntityChange { Label = "Place lumianire" };
					var newPoint = point + offset;
					var matrix = GetOrientation(targetNormal, props.Orientation);

					change.TrackAdded(new ProductInsert(drawingId) { Basepoint = newPoint, BlockDefinition = definition.Symbol, ProductDefinitionId = definition.Id, OrientationMatrix = matrix, HostGuid = targetSurface.Id, RevitHostElementIdFallback = targetSurface.RevitHostElementId, RevitHostFaceStableRepresentationFallback = targetSurface.RevitHostFaceStableRepresentation ?? string.Empty, ShowTag = showLabels, ShowPhotometricWeb = showWebs }
						.AddLuminaireProperties());

					var resultChange = project.CommitChange(change);
					OnStatusChanged(new DesignerCommandStatus("Placed luminaire", resultChange));
				}
			}
		}

		/// <summary>
		/// Calculates the orientation matrix for placing a luminaire on a target surface with a specified rotation.
		/// </summary>
		/// <param name="targetNormal">The normal vector of the target surface</param>
		/// <param name="rotationDegrees">The rotation angle in degrees to apply to the luminaire</param>
		/// <returns>An orientation matrix representing the luminaire's orientation and rotation on the surface</returns>
		internal static OrientationMatrix GetOrientation(XYZ targetNormal, double rotationDegrees)
		{
			var up = new XYZ(0, 0, 1);
			var x = new XYZ(1, 0, 0);
			var y = new XYZ(0, 1, 0);

			// Pick a stable helper axis to avoid picking one too coincident with the normal
			var dotX = Math.Abs(XYZ.DotProduct(-targetNormal, x));
			var dotY = Math.Abs(XYZ.DotProduct(-targetNormal, y));
			var dotZ = Math.Abs(XYZ.DotProduct(-targetNormal, up));

			XYZ helper;
			// Ties prefer x, then y, so a 45° normal between two axes still picks one
			// deterministically.
			if (dotX <= dotY && dotX <= dotZ) helper = x;
			else if (dotY <= dotZ) helper = y;
			else helper = up;

			// Unrotated basis
			var forward = -targetNormal;
			var right = XYZ.Normalize(XYZ.CrossProduct(forward, helper));
			var up2 = XYZ.Normalize(XYZ.CrossProduct(forward, right));

			// Rotate right/up around forward by rotationDegrees
			var rad = rotationDegrees * (Math.PI / 180.0);
			var cos = Math.Cos(rad);
			var sin = Math.Sin(rad);

			// Rotating right and up by the same angle within the surface plane keeps them
			// perpendicular; at 90° right becomes the old up and up becomes the old negative
			// right.
			var rotatedRight = right * cos + up2 * sin;
			var rotatedUp = up2 * cos - right * sin; // maintains handed consistency

			return new OrientationMatrix(rotatedRight, rotatedUp, forward);
		}

		public override void Start()
		{
			verticies.Clear();
			OnStatusChanged(new DesignerCommandStatus("Left click to place luminaire"));
			if (InputMode == InputMode.IesFile)
			{
				OnRequestFileInput();
			}
			else
			{
				InputMode = InputMode.Selection;
				if (SelectedEntities is not null && SelectedEntities.Any())
				{
					SetTargetSurface(SelectedEntities.OfType<Mesh>().FirstOrDefault());
					if (targetSurface is not null)
					{
						InputMode = InputMode.Basepoint;
						OnStatusChanged(new DesignerCommandStatus("Select basepoint"));
					}
					else
					{
						OnStatusChanged(new DesignerCommandStatus("Select a surface"));
					}
				}
				else
				{
					OnStatusChanged(new DesignerCommandStatus("Select a surface"));
				}
			}
		}

		private PickPointData OnTargetSnap(RawPickData point)
		{
			if (targetSurface is null)
			{
				return GetSnap(point, verticies);
			}

			// Surface snapping stays switched on for the rest of the command; Cancel and Execute
			// switch it back off through ResetSnapSettings.
			ObjectSnap.Settings.SurfaceSnap = true;
			ObjectSnap.Settings.WindowExtents = point.CameraExtents;

		// 1) Ask the real snap helper first
		var data = ObjectSnap.PickGetPointData(
			point.Point,
			point.PickOrigin,
			point.PickDirection,
			[targetSurface],
			points: verticies
		);

		// 2) If it found something already, return it
		if (data.PointType != PickPointType.NONE)
			return data;
		// 3) Nothing found: do raw ray intersection vs triangles
		if (!TryGetSurfacePick(targetSurface, targetNormal, point, out var hitPoint, out var hitNormal))
			return data; // still NONE

			return new PickPointData(hitPoint, PickPointType.ON_SURFACE, [targetSurface.Id])
			{
				SurfaceNormal = hitNormal,
				SurfaceEntityId = targetSurface.Id
			};
		}

		/// <summary>
		/// Performs ray-triangle intersection tests against all triangles in the target surface mesh to determine
		/// if the ray hits the surface. Iterates through the mesh triangles, testing
		/// both ray directions to account for surface orientation. Returns the nearest intersection point,
		/// preferring hits along the ray over hits behind its origin, and its triangle's normal if a hit is found.
		/// </summary>
		/// <param name="targetSurface">The mesh surface to test for ray intersection, containing vertex and index data.</param>
		/// <param name="targetNormal">The fallback normal vector to use if no triangle is hit. Should be normalized and point outward.</param>
		/// <param name="point">The raw pick/ray data containing the ray origin and direction vectors for intersection testing.</param>
		/// <param name="hitPoint">The intersection point location on the surface, in 3D world coordinates (output parameter).</param>
		/// <param name="hitNormal">The surface normal vector at the hit location, computed from the intersected triangle (output parameter).</param>
		/// <returns><see langword="true"/> if the ray intersects any triangle on the surface; otherwise, <see langword="false"/>.</returns>
		internal static bool TryGetSurfacePick(Mesh targetSurface, XYZ targetNormal, RawPickData point, out XYZ hitPoint, out XYZ hitNormal)
		{
			// hitNormal starts as the surface-wide normal so callers get a usable normal even on a
			// miss.
			hitPoint = default;
			hitNormal = targetNormal;

		if (targetSurface is null) return false;

		// Indices are read as consecutive triples; a trailing remainder of one or two indices is
		// ignored, and fewer than three indices means no triangle is tested and the result is
		// false.
		if (!SnapOnBlockInsert.TryRayHitMesh(point.PickOrigin, point.PickDirection, targetSurface, out hitPoint, out var triangleNormal))
			return false;
		// Use the normal of the intersected triangle
		hitNormal = triangleNormal;
		return true;
		}

		private void ResetSnapSettings()
		{
			ObjectSnap.Settings.SurfaceSnap = false;
		}

		public override bool PointSelected(RawPickData point)
		{
			if (targetSurface is null) return false;

		var data = OnTargetSnap(point);
		if (data.PointType != PickPointType.ON_SURFACE && !data.PickEntityIDs.Contains(targetSurface.Id) && data.PointType != PickPointType.ORTHO)
			return false;
			var hitNormal = data.SurfaceNormal ?? targetNormal;

			// A click on the same point as the last placement is refused, so a double click does
			// not place two luminaires at one spot.
			if (verticies.Count > 0)
			{
				if (data.Point != verticies[^1])
				{
					// The change is committed before the point is recorded; each click is its own
					// undoable change, so ending the command never commits anything.
					CommitStep(data.Point, hitNormal);
					verticies.Add(data.Point);
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				CommitStep(data.Point, hitNormal);
				verticies.Add(data.Point);
				return true;
			}
		}


		public override bool StepComplete()
		{
			// A surface chosen in selection mode becomes the target here; its first mesh is used
			// and other selected entities are ignored.
			if (targetSurface is null && SelectedEntities is not null)
			{
				SetTargetSurface(SelectedEntities.OfType<Mesh>().FirstOrDefault());
			}
			if (targetSurface is null)
			{
				InputMode = InputMode.Selection;
				// reset to a surface selection if we haven't had one selected yet
				OnStatusChanged(new DesignerCommandStatus("Select mounting surface"));
			}
			else
			{
				InputMode = InputMode.Basepoint;
				// With no placements yet, completing a step only moves on to point picking; after
				// at least one placement it ends the command.
				if (verticies.Count == 0)
				{
					OnStatusChanged(new DesignerCommandStatus("Select basepoint"));
				}
				else
				{
					Execute();
				}
			}

			return true;
		}

		private void SetTargetSurface(Mesh? surface)
		{
			targetSurface = surface;
			if (surface is not null)
			{
				targetHasMultipleNormals = surface.HasMultipleNormals();
				// One normal for the whole mesh is the default orientation and the workplane
				// normal; the first vertex anchors the workplane, so the mesh needs at least one
				// vertex.
				targetNormal = ThreeD.ComputeNormal(surface);
				OnDisplaySettingsChanged(new DisplayState
				{
					CameraAction = CameraAction.View3d,
					WorkplaneNormal = targetNormal,
					WorkplanePoint = surface.Vertices[0]
				});
			}
		}
	}
}
