/*
 * Edits a box-shaped clipping boundary, either scoped to selected rooms or standing for the
 * project extents. SetBoundary loads a box and caches its six face centers and one normal per
 * face. The user clicks a face-center handle (PointSelected through GetStartPoint), then drags
 * while GetPreviewEntities moves that face along its normal through ApplyDisplacement. A second
 * click commits the face into toEdit and resets the drag, so several faces can be edited in turn.
 * StepComplete in base-point mode calls Execute, which stores project extents on a ProjectExtents
 * entity and otherwise only returns the box as the new clipping display; Cancel restores the box
 * captured at load time.
 */
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using OnEntity = DomainLogic.ObjectSnap.OnEntity;
using DomainLogic.Services;
using System.Drawing;

namespace DomainLogic.DesignCommands;

internal class BoundsEdit : BaseDesignCmd
{
    /// <summary>
    /// Face center points of the working box, paired as in OppositeFaceIndex; replaced as a whole
    /// by ApplyDisplacement and read back from toEdit after each committed edit.
    /// </summary>
    private XYZ[] verticies = Array.Empty<XYZ>();
    /// <summary>
    /// Index of the face being dragged, set when the first click matches a face center; -1 until
    /// then.
    /// </summary>
    private int editIndex = -1;
	/// <summary>
	/// One normal per face polygon of the loaded box, used as the drag direction and for the handle
	/// arrows.
	/// </summary>
	private XYZ[] normals = Array.Empty<XYZ>();
    /// <summary>
    /// Fill for the preview faces with alpha 50 of 255, so the model stays visible through them.
    /// </summary>
    private Color faceColor = Color.FromArgb(50, 255, 250, 0);

    /// <summary>
    /// Copy of the box as first loaded, put back as the clipping bounds on Cancel.
    /// </summary>
    private BoundingBox? initialState;
    /// <summary>
    /// The committed working box; each finished face drag replaces it with a new box built from the
    /// moved centers.
    /// </summary>
    private BoundingBox? toEdit;
    /// <summary>
    /// Box drawn during a drag; null until the first preview builds it as a clone of toEdit.
    /// </summary>
    private BoundingBox? previewBounds;

    /// <summary>
    /// Face center picked by the first click; a non-null value marks a drag in progress.
    /// </summary>
    private XYZ? editStart;
    private XYZ? editNormal;
    /// <summary>
    /// Second click of a drag; it is set only briefly, since PointSelected clears it together with
    /// editStart once the face is committed.
    /// </summary>
    private RawPickData? editEnd;
    /// <summary>
    /// Set once a face edit has been committed; without it Execute ends reporting no change.
    /// </summary>
    private bool edited;
    /// <summary>
    /// True when the box arrived under the "project" parameter; Execute then writes a
    /// ProjectExtents entity, and drags do not push live clipping.
    /// </summary>
    private bool isProjectExtents;
    /// <summary>
    /// Guards EnsureProjectExtentsUnclipped so the clipping is cleared only once per command.
    /// </summary>
    private bool unclippedAtStart;

	/// <summary>
	/// Snapping is limited here to end points, so the handles looked up in GetStartPoint register
	/// as END snaps.
	/// </summary>
	private readonly SnapSettings snap = new(false) { EndPoint = true, Enabled = true };

	public BoundsEdit(IProjectData project, Guid drawingId) : base( project, drawingId)
	{
        Name = "boundsedit";
        DisplayName = "Edit bounding box";
        Description = "Edit bounding box";
        Summary = "Edit Bounding Box adjusts the clipping boundary that defines the active work area. Select room entities to scope the edit, or start without a selection to edit the overall project bounds.\n\nThe command displays six face handles on the current bounding box. Click a handle to select it, then drag to expand or contract that face. Multiple face adjustments can be made before completing. The live preview updates the boundary in real time as you drag. Right-click or press Escape to finish.";
        InputMode = InputMode.Basepoint;
        HotKeys = new List<HotKey>
        {
            new HotKey
            {
                CommandName = Name,
                Key = "j",
            }
        };
        CanRightClickRepeat = false;

        SelectableTypes = new List<Type>()
        {
            typeof(Region),
	        typeof(UserRegion),
	        typeof(EngineRegion),
        };
	}

    /// <summary>
    /// Each matching BoundingBox reloads the box through SetBoundary; values of any other type are
    /// ignored. "project" is read after "bounds", so when both are given it wins and also marks the
    /// edit as project extents.
    /// </summary>
    public override void ApplyParameters(Dictionary<string, object> parameters)
    {
	    if (parameters != null)
	    {
			if (parameters.ContainsKey("bounds"))
			{
				if (parameters["bounds"] is BoundingBox bounds)
				{
				    SetBoundary(bounds);
                }
            }

			if (parameters.ContainsKey("project"))
			{
				if (parameters["project"] is BoundingBox projectBounds)
				{
                    isProjectExtents = true;
					SetBoundary(projectBounds);
				}
			}
		}
    }

	/// <summary>
	/// CheckForBounds loads a box if none is set, then the first preview is drawn with an empty
	/// pick so the handles show before any mouse input.
	/// </summary>
	public override void Start()
    {
	    if (CheckForBounds() == false)
		{
            OnStatusChanged( new DesignerCommandStatus("Select a user room") );
            return;
        }

        OnPreviewUpdated(GetPreviewEntities(new RawPickData()));
    }

    public override BoundingBox? ClipBoundary
    {
        get => toEdit;
        set
        {
            // A null value ends the command through Cancel, which restores the starting clip; a
            // box reloads the edit and redraws at once.
            if (value != null)
		    {
                SetBoundary(value);
                OnPreviewUpdated(GetPreviewEntities(new RawPickData()));
		    }
            else
            {
                Cancel();
            }
        }
    }

    private void SetBoundary( BoundingBox box)
    {
	    // initialState is a clone so it keeps the starting box while toEdit is replaced by later
	    // edits; clearing previewBounds makes the next preview rebuild from the new box.
	    toEdit = box;
        initialState = box.Clone();
		previewBounds = null;

        verticies = toEdit.GetFaceCenterPoints();
        // Normals come from the face polygons; GetSnapArrows draws arrows only when their count
        // equals the face-center count.
        var polys = toEdit.GetPolygons();
        normals = new XYZ[polys.Count];
		for (int i = 0; i < normals.Length; i++) 
			normals[i] = ThreeD.ComputeNormal(polys[i]);
	}

    /// <summary>
    /// Loads a box only when none is set. With one selected Region its oriented box is preferred,
    /// falling back to the axis-aligned box; with several, their axis-aligned boxes are merged into
    /// one. With no selected Region a default box from (-3,-3,0) to (3,3,6) is used.
    /// </summary>
    private bool CheckForBounds()
    {
        if (toEdit == null && SelectedEntities?.OfType<Region>() is { } regions 
                           && regions.Any())
        {
            List<Region> regionlist = regions.ToList();
            if (regionlist.Count == 1)
            {
                var single = regionlist[0];
                var orientedBox = single.OrientedBoundingBox();
                if (orientedBox != null)
                    SetBoundary(orientedBox);
                else
                    SetBoundary(single.BoundingBox());
            }
            else
            {
                BoundingBox big = new();
                foreach (var region in regionlist)
                {
                    big.Add(region.BoundingBox());
                }
                SetBoundary(big);
            }
        }
        else if (toEdit == null)
		{
            SetBoundary(new BoundingBox(new List<XYZ>(2)
                                              {
                                                  new(-3.0, -3.0, 0.0),
                                                  new(3.0, 3.0, 6.0)
                                              }));
		}

		return true;
    }

    public override void Cancel()
    {
	    // Restores the display clipping to the box as first loaded before the base cancel runs;
	    // nothing is restored when no box was loaded.
	    if (toEdit != null && initialState != null)
		    OnDisplaySettingsChanged(new DisplayState
                                            {
                                                CameraAction = CameraAction.Normal,
                                                ClippingBounds = initialState
                                            });

		base.Cancel();
    }

    /// <summary>
    /// In selection mode this only loads the box; in base-point mode it finishes the command
    /// through Execute. Either way it returns true.
    /// </summary>
    public override bool StepComplete()
    {
        switch (InputMode)
        {
            case InputMode.Selection:
                CheckForBounds();
                break;
            case InputMode.Basepoint:
                Execute();
                break;
        }
        return true;
    }

    /// <summary>
    /// Succeeds only after at least one committed face edit. Project extents update the first
    /// ProjectExtents entity, or add one when none exists, in a committed change whose undo state
    /// goes out with the result; room boxes are not stored and are only handed back as the clipping
    /// bounds.
    /// </summary>
    public void Execute()
    {
        if (toEdit != null && previewBounds != null && edited)
        {
	        if (isProjectExtents)
	        {

                EntityChange change = new()
                {
                    Label = "Project Extents Edited",
                };

                var entity = project.GetEntityType<ProjectExtents>().FirstOrDefault();
                if (entity == null)
                {
                    entity = new ProjectExtents(drawingId)
                    {
                        DrawingId = drawingId,
                        Extents = toEdit
                    };

                    change.TrackAdded(entity);
                }
                else
                {
                    entity.Extents = toEdit;
                    change.TrackChanged([entity]);
                }

                var undoState = project.CommitChange(change);

                OnEnded(new DesignerCommandResult
                        {
                            Success = true, 
                            Status = "Extents edited", 
                            Entities = undoState,
                            Display = new DisplayState()
                	        {
                                CameraAction = CameraAction.ViewProject,
                                ClippingBounds = toEdit
                            }
                });

            }
            else
            {
                OnEnded(new DesignerCommandResult
                        {
                            Success = true, 
                            Status = "Room edited", 
                            Entities = null,
                            Display = new DisplayState()
                            {
                                CameraAction = CameraAction.ViewProject,
                                ClippingBounds = toEdit
                            }
                });
            }
        }
        else
        {
            OnEnded(new DesignerCommandResult { Success = false, Status = "No changes made to clipping bounds" });
        }
    }
    /// <summary>
    /// Face centers come in opposite pairs 0/1, 2/3 and 4/5; any other index, including the unset
    /// -1, maps to -1.
    /// </summary>
    private static int OppositeFaceIndex(int editIndex) => editIndex switch
	{
        0 => 1,
        1 => 0,
        2 => 3,
        3 => 2,
        4 => 5,
        5 => 4,
        _ => -1
    };

    /// <summary>
    /// Returns face centers with the edited face moved along its normal line toward the cursor,
    /// reading the result back from the box that template.WithFaceCenters builds. A point snap is
    /// first projected onto that line; otherwise the point on the line closest to the pick ray is
    /// used. When no drag is active or no point can be found, the input positions come back
    /// unchanged.
    /// </summary>
    XYZ[] ApplyDisplacement(BoundingBox template, XYZ[] verticies, RawPickData point, PickPointData? snap, bool start = true)
    {
        XYZ[] verts = verticies.ToArray();

        if (editStart == null)
            return verts;

        XYZ anchor = verts[OppositeFaceIndex(editIndex)];
        XYZ displacement = verts[editIndex] - anchor;
        displacement.Normalize();

        // Moving the anchor one unit toward the edited face sets the closest the two faces may
        // get. Example: opposite center at z=0 and edited center at z=6 give a unit direction
        // (0,0,1) and an anchor at z=1; a pick at z=4 yields z=4, while a pick at z=-2 lies
        // against the direction, so Max keeps z=1.
        anchor += displacement;

        // With start false, any point the inherited snapper finds places the face center directly,
        // without the normal-line limit.
        if (start == false)
        {
	        var snapping = GetSnap(point, null);

            if (snapping.PointType != PickPointType.NOPOINT)
	        {
                verts[editIndex] = snapping.Point;
                return verts;
            }
        }

        if (editNormal == null)
            return verticies;

        // A snap off the line is projected onto it, so the face still moves only along its normal.
        if (snap is { PointType: not PickPointType.NOPOINT })
        {
            XYZ snapFace = ThreeD.ProjectPointOntoLine(snap.Point, editStart.Value, editNormal.Value);

            verts[editIndex] = Max(anchor, snapFace, displacement);
            return template.WithFaceCenters(verts).GetFaceCenterPoints();
        }

        if (ClosestPointOnEditLine(point.PickOrigin, point.PickDirection,
                                   editStart.Value, editNormal.Value, out XYZ newCenter))
        {
            verts[editIndex] = Max(anchor, newCenter, displacement);
            return template.WithFaceCenters(verts).GetFaceCenterPoints();
        }

        return verticies;
    }

    /// <summary>
    /// Finds the point on the line nearest the ray, treating both as infinite lines, with line
    /// parameter t = (a*e - b*d) / (a*c - b*b). Example: line from (0,0,6) along (0,0,1) and ray
    /// from (10,0,8) along (-1,0,0) give a=1, b=0, c=1, d=-10, e=2, so t=2 and the result is
    /// (0,0,8). Near-parallel directions drive the denominator toward zero; then the line origin is
    /// returned with false.
    /// </summary>
    private static bool ClosestPointOnEditLine(XYZ rayOrigin, XYZ rayDir,
                                               XYZ lineOrigin, XYZ lineDir,
                                               out XYZ result)
    {
        XYZ w0 = rayOrigin - lineOrigin;

        double a = XYZ.DotProduct(rayDir, rayDir);
        double b = XYZ.DotProduct(rayDir, lineDir);
        double c = XYZ.DotProduct(lineDir, lineDir);
        double d = XYZ.DotProduct(rayDir, w0);
        double e = XYZ.DotProduct(lineDir, w0);

        double denom = a * c - b * b;

        if (Math.Abs(denom) < 1e-10)
        {
            result = lineOrigin;
            return false;
        }

        double t = (a * e - b * d) / denom;
        result = lineOrigin + lineDir * t;

        return true;
    }

    /// <summary>
    /// Returns b only if b lies strictly in the direction of `direction` from a, otherwise a. The
    /// check uses the sign of the dot product of the unit offset with direction.
    /// </summary>
    private static XYZ Max(XYZ a, XYZ b, XYZ direction)
    {
	    XYZ delta = b - a;
	    if (delta.Magnitude > 0)
	    {
            delta.Normalize();
	        if (XYZ.DotProduct(delta, direction) > 0)
	            return b;
        }

        return a;
    }

    /// <summary>
    /// Builds the translucent box faces, two opposite arrows per handle and any snap marker. During
    /// a drag it first moves the dragged face to the cursor and, for room boxes, pushes the moved
    /// box as live clipping; project extents are shown unclipped instead. Nothing is drawn without
    /// a box or outside base-point mode.
    /// </summary>
    public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
    {
        snap.WindowExtents = point.CameraExtents;
        // With Name set to "boundsedit" this yields "room edit".
        var previewName = $"{Name.Replace("boundsedit", "room")} edit";


        if (toEdit == null || InputMode != InputMode.Basepoint)
            return new DesignerCommandPreview(previewName, []);

        EnsureProjectExtentsUnclipped();

        previewBounds ??= toEdit.Clone();

        // Handle points are taken before this call applies the drag, so the handles and arrows sit
        // where the box was at the previous preview.
        XYZ[] editPts = previewBounds.GetFaceCenterPoints().ToArray();

        var snapping = GetSnap(point, editPts);

        if (editStart != null && editEnd == null)
        {
            verticies = ApplyDisplacement(toEdit, verticies, point, snapping);
            previewBounds = toEdit.WithFaceCenters(verticies);

            if (!isProjectExtents)
            {
	            OnDisplaySettingsChanged(new DisplayState
	                                     {
		                                     CameraAction = CameraAction.Normal,
		                                     ClippingBounds = previewBounds
	                                     });
            }
        }

        List<IDrawingEntity> preview = new();
		preview.AddRange(GetPolygons(previewBounds));
        preview.AddRange(GetSnapArrows(editPts, normals, drawingId));

        if (snapping != null) preview.AddRange(GetSnapPreview(snapping));

        return new DesignerCommandPreview(previewName, preview.ToArray());
    }

    /// <summary>
    /// For project extents, clears clipping and views the whole project once, so the full extents
    /// stay visible while they are edited.
    /// </summary>
    private void EnsureProjectExtentsUnclipped()
    {
        if (!isProjectExtents || unclippedAtStart)
            return;

        OnDisplaySettingsChanged(new DisplayState
                                 {
                                     CameraAction = CameraAction.ViewProject,
                                     ClippingBounds = null
                                 });

        unclippedAtStart = true;
    }

	/// <summary>
	/// Before a drag, only the given handle points are snap candidates under the end-point
	/// settings; during a drag it uses the inherited GetSnap overload with no candidate points.
	/// </summary>
	private PickPointData? GetSnap(RawPickData point, XYZ[]? editPts)
	{
        if (editStart != null) 
	        return GetSnap(point, null, -1.0, -1.0, false, null);

		return OnEntity.SnapOnVertexArray.GetSnap(
                                                point.Point,
                                               point.PickOrigin,
                                               point.PickDirection,
                                               Guid.Empty,
                                               editPts!,
                                               new List<IDrawingEntity>(),
                                               new List<XYZ>(),
                                               snap,
                                               false);

	}

    /// <summary>
    /// Two yellow arrows per handle, one along and one against its face normal; none at all when
    /// the point and normal counts differ.
    /// </summary>
    private static Arrow[] GetSnapArrows(XYZ[] editPts, XYZ[] normals, Guid drawingId)
	{
		List<Arrow> arrows = new();
		if (editPts.Length == normals.Length)
		{
			for (int i = 0; i < editPts.Length; i++)
			{
				arrows.Add(new Arrow(drawingId)
				{
					Location = editPts[i],
					Color = Color.Yellow,
					Direction = normals[i],

				});
				arrows.Add(new Arrow(drawingId)
				{
					Location = editPts[i],
					Color = Color.Yellow,
					Direction = -normals[i],
				});
			}
		}

		return arrows.ToArray();
	}

	private Polygon[] GetPolygons(BoundingBox box)
    {
        var polygons = box.GetPolygons();

        List<Polygon> polys = new();
        foreach (var polygon in polygons)
        {
	        polys.Add(new Polygon(polygon, drawingId)
	        {
				IsFilled = true,
				Color = faceColor
	        });
        }

		return polys.ToArray();
	}


    /// <summary>
    /// The first click must hit a face-center handle: it records editStart and matches it against
    /// the face centers to set editIndex and editNormal. The second click applies the displacement,
    /// replaces toEdit with the moved box, reloads the centers and clears the drag so another face
    /// can be picked. Returns false in every path.
    /// </summary>
    public override bool PointSelected(RawPickData point)
    {
        if (toEdit == null)
            return false;

        snap.WindowExtents = point.CameraExtents;

		if (editStart == null)
        {
	        var start = GetStartPoint(point);

            if (start == null)
                return false;

	        editStart = start;

			var centers = toEdit.GetFaceCenterPoints();
            for (int i = 0; i < centers.Length; i++)
            {
	            if (centers[i].IsAlmostEqualTo(editStart.Value))
	            {
		            editIndex = i;
		            editNormal = normals[i];
		            break;
	            }
            }

        }
        else if (editEnd == null)
        {
            editEnd = point;
        }

        if (editStart != null && editEnd != null && verticies != null)
        {
            XYZ anchor = verticies[OppositeFaceIndex(editIndex)];
            XYZ displacement = verticies[editIndex] - anchor;
            displacement.Normalize();

            var snapping = GetSnap(point, null);

            verticies = ApplyDisplacement(toEdit, verticies, point, snapping);
            previewBounds = toEdit.WithFaceCenters(verticies);
            // previewBounds and toEdit are built from the same centers, so the next preview starts
            // from the committed box.
            toEdit = toEdit.WithFaceCenters(verticies);

            if (!isProjectExtents)
            {
	            OnDisplaySettingsChanged(new DisplayState
	                                     {
		                                     CameraAction = CameraAction.Normal,
		                                     ClippingBounds = previewBounds
	                                     });
            }
            // Reading the centers back from the new box makes the next drag start from its actual
            // face positions.
            verticies = toEdit.GetFaceCenterPoints();
            editStart = null;
            editEnd = null;
            edited = true;

            OnStatusChanged(new DesignerCommandStatus("Pick another point to edit or right click to end"));
        }

        return false;
    }

    /// <summary>
    /// Accepts only an END snap onto the current preview's face centers, so a click away from a
    /// handle gives null. It needs previewBounds, which the first preview creates.
    /// </summary>
    private XYZ? GetStartPoint(RawPickData point)
    {
        if (toEdit == null || previewBounds == null)
            return null;

        var start = OnEntity.SnapOnVertexArray.GetSnap(
                                                  point.Point,
								                  point.PickOrigin,
								                  point.PickDirection,
								                  Guid.Empty,
								                  previewBounds.GetFaceCenterPoints(),
					                              new List<IDrawingEntity>(),
					                              new List<XYZ>(),
					                              snap,
					                              false);

        if (start?.PointType == PickPointType.END)
            return start.Point;

        return null;
    }
}
