using DomainData.DrawingEntity;

namespace DomainLogic.WrapperVolume;

internal class RegionWrapperService : IRegionWrapperService
{
	public ClosedVolumeMeshResult BuildWrapper(IReadOnlyList<Region> regions, WrapperVolumeOptions options)
	{
		if (regions.Count == 0)
			return ClosedVolumeMeshResult.Empty;

		BoundingBox bbox = new BoundingBox();
		foreach (Region region in regions)
			bbox.Add(region.BoundingBox());
		if (!bbox.IsValid)
			return ClosedVolumeMeshResult.Empty;

		double vs = options.VoxelStep;
		double hDil = options.HorizontalDilation;
		double vDil = options.VerticalDilation;

		// At least one voxel of dilation is always applied, so a dilation smaller than half a step
		// still closes one-voxel gaps.
		int hSteps = Math.Max(1, (int)Math.Round(hDil / vs));
		int vSteps = Math.Max(1, (int)Math.Round(vDil / vs));

		// Padding by the dilation plus one step leaves room for dilation to grow outward and keeps
		// a free shell of cells at the grid edge for the exterior flood-fill.
		double xmin = bbox.Min.X - hDil - vs;
		double ymin = bbox.Min.Y - hDil - vs;
		double zmin = bbox.Min.Z - vDil - vs;
		double xmax = bbox.Max.X + hDil + vs;
		double ymax = bbox.Max.Y + hDil + vs;
		double zmax = bbox.Max.Z + vDil + vs;

		// Example: a 10 mm span with 1 mm dilation and a 1 mm step gives 14 mm of extent, so 15
		// cells along that axis.
		int nx = (int)Math.Ceiling((xmax - xmin) / vs) + 1;
		int ny = (int)Math.Ceiling((ymax - ymin) / vs) + 1;
		int nz = (int)Math.Ceiling((zmax - zmin) / vs) + 1;

		// --- Step 1: Rasterise regions into voxel grid ---
		bool[] occupied = new bool[nx * ny * nz];

		(Region region, BoundingBox box)[] regionBoxes = regions
			.Select(r => (r, r.BoundingBox()))
			.ToArray();

		// Parallelise over z-slices
		Parallel.For(0, nz, iz =>
		{
			for (int iy = 0; iy < ny; iy++)
			{
				for (int ix = 0; ix < nx; ix++)
				{
					var worldPt = new XYZ(
						xmin + (ix + 0.5) * vs,
						ymin + (iy + 0.5) * vs,
						zmin + (iz + 0.5) * vs);

					foreach ((Region region, BoundingBox box) in regionBoxes)
					{
						// The test is two-dimensional, so every z-slice covered by the region's
						// box is marked, not only the region's own plane.
						if (box.Min.Z <= worldPt.Z + 0.5 * vs && box.Max.Z >= worldPt.Z - 0.5 * vs
							&& region.IsPointInside2D(worldPt))
						{
							// Each z-slice writes only its own cells, so the parallel writes never
							// overlap.
							occupied[Vox(ix, iy, iz, nx, ny)] = true;
							break;
						}
					}
				}
			}
		});

		// --- Step 2: Morphological closing to seal all openings ---
		bool[] dilated = MorphDilate(occupied, nx, ny, nz, hSteps, vSteps);
		// Erosion must follow dilation with the same steps; together they close gaps up to twice
		// the dilation without growing the outer extent.
		bool[] closed = MorphErode(dilated, nx, ny, nz, hSteps, vSteps);

		// --- Step 3: Flood-fill from outside to identify exterior cells ---
		bool[] exterior = new bool[nx * ny * nz];
		// Only cells reachable from the grid edge count as exterior, so sealed interior cavities
		// produce no faces.
		FloodFillExterior(closed, exterior, nx, ny, nz);

		// --- Step 4: Find connected components (each = a "mass") ---
		List<HashSet<int>> components = FindConnectedComponents(closed, nx, ny, nz);

		// Empty when no sample point fell inside any region.
		if (components.Count == 0)
			return ClosedVolumeMeshResult.Empty;

		// --- Step 5: Extract face loops per component ---
		var masses = new List<ClosedVolumeMass>(components.Count);

		foreach (HashSet<int> component in components)
		{
			List<XYZ[]> loops = ExtractFaceLoops(
				component, exterior, nx, ny, nz, xmin, ymin, zmin, vs);

			// A mass with no exterior-facing faces is dropped.
			if (loops.Count > 0)
				masses.Add(new ClosedVolumeMass(loops));
		}

		return masses.Count > 0
			? new ClosedVolumeMeshResult(masses)
			: ClosedVolumeMeshResult.Empty;
	}

	#region Voxel helpers

	/// <summary>3D array index from (ix, iy, iz) with iz as outermost dimension for cache locality.</summary>
	private static int Vox(int ix, int iy, int iz, int nx, int ny) =>
		iz * nx * ny + iy * nx + ix;

	/// <summary>Decode flat index back to (ix, iy, iz).</summary>
	private static (int ix, int iy, int iz) Decode(int idx, int nx, int ny)
	{
		int plane = nx * ny;
		int iz = idx / plane;
		int rem = idx % plane;
		int iy = rem / nx;
		int ix = rem % nx;
		return (ix, iy, iz);
	}

	private static bool[] MorphDilate(bool[] grid, int nx, int ny, int nz,
		int hSteps, int vSteps)
	{
		bool[] result = new bool[grid.Length];

		for (int iz = 0; iz < nz; iz++)
		for (int iy = 0; iy < ny; iy++)
		for (int ix = 0; ix < nx; ix++)
		{
			// Check whether ANY neighbour within the structuring element is occupied
			int xMin = Math.Max(0, ix - hSteps), xMax = Math.Min(nx - 1, ix + hSteps);
			int yMin = Math.Max(0, iy - hSteps), yMax = Math.Min(ny - 1, iy + hSteps);
			int zMin = Math.Max(0, iz - vSteps), zMax = Math.Min(nz - 1, iz + vSteps);

			bool found = false;
			for (int cz = zMin; cz <= zMax && !found; cz++)
			for (int cy = yMin; cy <= yMax && !found; cy++)
			for (int cx = xMin; cx <= xMax && !found; cx++)
				found = grid[Vox(cx, cy, cz, nx, ny)];

			// Reads only the input grid and writes to a separate array, so results do not cascade
			// within one pass.
			result[Vox(ix, iy, iz, nx, ny)] = found;
		}

		return result;
	}

	private static bool[] MorphErode(bool[] grid, int nx, int ny, int nz,
		int hSteps, int vSteps)
	{
		bool[] result = new bool[grid.Length];

		for (int iz = 0; iz < nz; iz++)
		for (int iy = 0; iy < ny; iy++)
		for (int ix = 0; ix < nx; ix++)
		{
			// Empty cells stay empty; erosion can only remove cells.
			if (!grid[Vox(ix, iy, iz, nx, ny)])
				continue;

			// Cell stays filled only if ALL neighbours in the structuring element are filled
			int xMin = Math.Max(0, ix - hSteps), xMax = Math.Min(nx - 1, ix + hSteps);
			int yMin = Math.Max(0, iy - hSteps), yMax = Math.Min(ny - 1, iy + hSteps);
			int zMin = Math.Max(0, iz - vSteps), zMax = Math.Min(nz - 1, iz + vSteps);

			bool allFilled = true;
			for (int cz = zMin; cz <= zMax && allFilled; cz++)
			for (int cy = yMin; cy <= yMax && allFilled; cy++)
			for (int cx = xMin; cx <= xMax && allFilled; cx++)
				if (!grid[Vox(cx, cy, cz, nx, ny)])
					allFilled = false;

			// Cells near the grid edge only test the clamped neighbourhood, so cells beyond the
			// grid never cause erosion.
			result[Vox(ix, iy, iz, nx, ny)] = allFilled;
		}

		return result;
	}

	/// <summary>
	/// Direction order matches the face numbering in BuildFaceLoop: +X, -X, +Y, -Y, +Z, -Z.
	/// </summary>
	private static readonly int[] DirX = { 1, -1, 0, 0, 0, 0 };
	private static readonly int[] DirY = { 0, 0, 1, -1, 0, 0 };
	private static readonly int[] DirZ = { 0, 0, 0, 0, 1, -1 };

	/// <summary>
	/// BFS flood-fill from all grid boundary cells that are NOT occupied.
	/// Marks found cells in the <paramref name="exterior"/> array.
	/// </summary>
	private static void FloodFillExterior(bool[] closed, bool[] exterior,
		int nx, int ny, int nz)
	{
		var queue = new Queue<int>();

		// Seed: all boundary-facing open cells
		for (int iy = 0; iy < ny; iy++)
		for (int iz = 0; iz < nz; iz++)
		{
			TrySeed(0, iy, iz);
			TrySeed(nx - 1, iy, iz);
		}

		for (int ix = 0; ix < nx; ix++)
		for (int iz = 0; iz < nz; iz++)
		{
			TrySeed(ix, 0, iz);
			TrySeed(ix, ny - 1, iz);
		}

		for (int ix = 0; ix < nx; ix++)
		for (int iy = 0; iy < ny; iy++)
		{
			TrySeed(ix, iy, 0);
			TrySeed(ix, iy, nz - 1);
		}

		// BFS expansion
		while (queue.Count > 0)
		{
			int idx = queue.Dequeue();
			(int cx, int cy, int cz) = Decode(idx, nx, ny);

			for (int d = 0; d < 6; d++)
				TrySeed(cx + DirX[d], cy + DirY[d], cz + DirZ[d]);
		}

		// ---- local ----
		void TrySeed(int ix, int iy, int iz)
		{
			if (ix < 0 || ix >= nx || iy < 0 || iy >= ny || iz < 0 || iz >= nz)
				return;

			int i = Vox(ix, iy, iz, nx, ny);
			// Marking a cell before it is enqueued keeps it from being queued twice.
			if (closed[i] || exterior[i])
				return;

			exterior[i] = true;
			queue.Enqueue(i);
		}
	}

	/// <summary>
	/// Finds connected components of <c>closed</c> cells (6-connectivity) via flood-fill.
	/// Each component is a separate solid mass.
	/// </summary>
	private static List<HashSet<int>> FindConnectedComponents(bool[] closed,
		int nx, int ny, int nz)
	{
		var visited = new bool[closed.Length];
		var components = new List<HashSet<int>>();

		for (int i = 0; i < closed.Length; i++)
		{
			if (!closed[i] || visited[i])
				continue;

			// BFS from this seed
			var component = new HashSet<int>();
			var queue = new Queue<int>();
			queue.Enqueue(i);
			// Cells are marked visited on enqueue, so each cell belongs to exactly one component.
			visited[i] = true;
			component.Add(i);

			while (queue.Count > 0)
			{
				int idx = queue.Dequeue();
				(int cx, int cy, int cz) = Decode(idx, nx, ny);

				for (int d = 0; d < 6; d++)
				{
					int nx2 = cx + DirX[d], ny2 = cy + DirY[d], nz2 = cz + DirZ[d];
					if (nx2 < 0 || nx2 >= nx || ny2 < 0 || ny2 >= ny || nz2 < 0 || nz2 >= nz)
						continue;

					int ni = Vox(nx2, ny2, nz2, nx, ny);
					if (!closed[ni] || visited[ni])
						continue;

					visited[ni] = true;
					component.Add(ni);
					queue.Enqueue(ni);
				}
			}

			components.Add(component);
		}

		return components;
	}

	/// <summary>
	/// For each closed cell in a component, emit a quad face wherever an exterior cell
	/// is directly adjacent (i.e. this cell is on the outer surface of the mass).
	/// </summary>
	private static List<XYZ[]> ExtractFaceLoops(
		HashSet<int> component, bool[] exterior,
		int nx, int ny, int nz,
		double xmin, double ymin, double zmin, double vs)
	{
		// 6 face groups, one per axis direction; collect raw quad loops per direction
		// so that coplanar adjacent quads can be merged afterwards.
		var raw = new List<XYZ[]>[6] { new(), new(), new(), new(), new(), new() };

		foreach (int idx in component)
		{
			(int ix, int iy, int iz) = Decode(idx, nx, ny);

			for (int face = 0; face < 6; face++)
			{
				int ax = ix + DirX[face];
				int ay = iy + DirY[face];
				int az = iz + DirZ[face];

				// Boundary of grid also counts as exterior
				bool isExterior =
					ax < 0 || ax >= nx || ay < 0 || ay >= ny || az < 0 || az >= nz
					|| exterior[Vox(ax, ay, az, nx, ny)];

				// Faces between two solid cells, or facing a sealed cavity, are skipped.
				if (!isExterior)
					continue;

				// Build a quad (4 corners + closing point = 5 points)
				XYZ[] loop = BuildFaceLoop(ix, iy, iz, face, xmin, ymin, zmin, vs);
				// Quads are grouped by face direction so that merging only combines faces sharing
				// the same outward normal.
				raw[face].Add(loop);
			}
		}

		var loops = new List<XYZ[]>();
		for (int face = 0; face < 6; face++)
			loops.AddRange(MergeCoplanarLoops(raw[face]));

		return loops;
	}

	/// <summary>
	/// Merges a collection of axis-aligned unit-voxel quad loops (all with the same outward
	/// normal) that share edges into fewer larger loops using boundary-edge cancellation.
	/// </summary>
	/// <remarks>
	/// Every quad loop has the form [v0, v1, v2, v3, v0] (winding + repeated start vertex).
	/// Because every quad from a single face direction has the same orientation, no
	/// coordinate-based orientation fixing is needed before matching.
	///
	/// Algorithm:
	/// 1. Collect all edges keyed as (quantised_from, quantised_to) – source vertex first.
	/// 2. An edge whose reverse (quantised_to, quantised_from) appears in the set is internal;
	///    both cancel each other.  Remaining edges form the boundary ring(s).
	/// 3. Chain the surviving edges source→target into closed ring paths.
	/// </remarks>
	private static List<XYZ[]> MergeCoplanarLoops(List<XYZ[]> rawLoops)
	{
		// Fast path: nothing worth merging
		if (rawLoops.Count <= 1)
			return rawLoops;

		// ------------------------------------------------------------------
		// Step 1 & 2 – Cancel mutual (internal) edges
		//
		// Each 5-point loop [p0,p1,p2,p3,p0] contributes 4 directed edges.
		// For quantised endpoints A and B, the edge A→B is the same as B→A.
		// When two adjacent quads share an edge the two opposite directed
		// versions cancel; what survives is exactly the boundary of the
		// merged face region.
		// ------------------------------------------------------------------
		var boundaryEdges = new Dictionary<((long, long, long) from, (long, long, long) to), XYZ>();

		foreach (XYZ[] loop in rawLoops)
		{
			// Loops hold five points with the start repeated, so the last index is not used as an
			// edge source.
			int nEdges = loop.Length - 1; // 5 pts → 4 edges
			for (int e = 0; e < nEdges; e++)
			{
				XYZ from = loop[e];
				XYZ to = loop[e + 1];
				(long, long, long) qFrom = VKey(from);
				(long, long, long) qTo = VKey(to);

				// If the reversed edge is already recorded, cancel both (internal edge).
				// Otherwise record the forward edge as a potential boundary edge.
				if (!boundaryEdges.Remove((qTo, qFrom)))
					boundaryEdges[(qFrom, qTo)] = from; // store world coords
			}
		}

		if (boundaryEdges.Count == 0)
			return new List<XYZ[]>(); // all edges cancelled – shouldn't happen but be safe

		// ------------------------------------------------------------------
		// Step 3 – Chain boundary edges into closed ring paths
		//
		// Build a dictionary from source-quantised key → queue of (targetKey, from XYZ).
		// Queue is used as a safety net for the (vanishingly unlikely) case where
		// two separate rings share a vertex with the same quantised key.
		// ------------------------------------------------------------------
		var dict = new Dictionary<
			(long, long, long),
			Queue<((long, long, long) targetKey, XYZ fromXYZ)>>();

		// Each remaining edge is indexed by its start key so chains can be followed end to start.
		foreach (var ((qFrom, qTo), fromXYZ) in boundaryEdges)
		{
			if (!dict.TryGetValue(qFrom, out var queue))
				dict[qFrom] = queue = new();
			queue.Enqueue((qTo, fromXYZ));
		}

		var result = new List<XYZ[]>();

		while (dict.Count > 0)
		{
			// Start the next chain from any remaining edge
			(long, long, long) chainStart = dict.Keys.First();

			var chain = new List<XYZ>();
			var cur = chainStart;

			while (dict.TryGetValue(cur, out var queue) && queue.Count > 0)
			{
				var (nextQ, nextXYZ) = queue.Dequeue();
				// Keys are removed once exhausted, so the outer loop ends when every edge is used.
				if (queue.Count == 0)
					dict.Remove(cur);

				chain.Add(nextXYZ);
				cur = nextQ;

				// Keys are compared after quantisation, so floating-point noise does not keep a
				// ring open.
				if (cur == chainStart)
					break; // closed ring
			}

			// A chain shorter than three points cannot form a face and is dropped.
			if (chain.Count < 3)
				continue;

			// Close the loop (first == last) to match the format required downstream
			chain.Add(chain[0]);
			result.Add(SimplifyClosedLoop(chain.ToArray()));
		}

		return result;
	}

    /// <summary>
    /// Quantises a world-space vertex to a coarse integer grid so nearby copies
    /// of the same vertex (floating-point noise) map to the same key.
    /// </summary>
    private static (long, long, long) VKey(XYZ v) =>
        ((long)Math.Round(v.X * 1e6), (long)Math.Round(v.Y * 1e6), (long)Math.Round(v.Z * 1e6));

	/// <summary>
	/// Removes vertices that lie on a straight line between their neighbouring vertices.
	/// <para>
	/// Operates on a closed loop where <c>loop[0] == loop[n-1]</c>.  Each point that is
	/// collinear (same travel direction) with the point before and after it is dropped;
	/// only corner points that actually change direction are kept.
	/// </para>
	/// <para>
	/// Because voxel-wall faces are built from unit steps, every colinear triple has exactly
	/// equal coordinate differences, so exact floating-point comparison (tolerance 1e-9) is
	/// sufficient.
	/// </para>
	/// </summary>
	private static XYZ[] SimplifyClosedLoop(XYZ[] loop)
	{
		// Indices wrap modulo n, so the point before the first one is the last distinct point.
		int n = loop.Length - 1; // closing duplicate not counted
		if (n < 3)
			return loop;

		var kept = new List<XYZ>(n);
		for (int i = 0; i < n; i++)
		{
			XYZ prev = loop[(i - 1 + n) % n];
			XYZ curr = loop[i];
			XYZ next = loop[(i + 1) % n];

			if (!IsCollinearStep(prev, curr, next))
				kept.Add(curr);
		}

		// A loop reduced below three corners is returned unchanged.
		if (kept.Count < 3)
			return loop; // safety: keep at least a triangle

		kept.Add(kept[0]); // restore closing duplicate
		return kept.ToArray();
	}

	/// <summary>
	/// Returns <c>true</c> when the point <paramref name="curr"/> lies on the straight
	/// line defined by <paramref name="prev"/> → <paramref name="curr"/> → <paramref name="next"/>,
	/// i.e. both incoming travel directions match.
	/// </summary>
	private static bool IsCollinearStep(XYZ prev, XYZ curr, XYZ next)
	{
		(int axis1, int sign1) = AxisDirection(prev, curr);
		(int axis2, int sign2) = AxisDirection(curr, next);
		// Steps in the same axis but opposite sign are kept, since the loop turns back there.
		return axis1 >= 0 && axis1 == axis2 && sign1 == sign2;
	}

	/// <summary>
	/// Returns the axis index (0=X, 1=Y, 2=Z) that moves from <paramref name="from"/> to
	/// <paramref name="to"/> and the sign (+1/-1) of that movement, or <c>(-1, 0)</c> when
	/// both points are essentially the same (degenerate step).
	/// </summary>
	private static (int axis, int sign) AxisDirection(XYZ from, XYZ to)
	{
		double dx = to.X - from.X;
		// Axes are tested in X, Y, Z order, so only the first axis that moves is reported; voxel
		// edges only move along one.
		if (Math.Abs(dx) > 1e-9) return (0, Math.Sign(dx));

		double dy = to.Y - from.Y;
		if (Math.Abs(dy) > 1e-9) return (1, Math.Sign(dy));

		double dz = to.Z - from.Z;
		if (Math.Abs(dz) > 1e-9) return (2, Math.Sign(dz));

		return (-1, 0); // degenerate
	}

    /// <summary>
    /// Builds a closed 5-point loop for a unit voxel face.
    /// </summary>
    private static XYZ[] BuildFaceLoop(int ix, int iy, int iz, int face,
        double xmin, double ymin, double zmin, double vs)
    {
        // Corners come from grid indices rather than cell centres, so shared corners of
        // neighbouring cells are computed by the same expression.
        double x0 = xmin + ix * vs, x1 = xmin + (ix + 1) * vs;
        double y0 = ymin + iy * vs, y1 = ymin + (iy + 1) * vs;
        double z0 = zmin + iz * vs, z1 = zmin + (iz + 1) * vs;

        // 4 corners per face
        (XYZ c0, XYZ c1, XYZ c2, XYZ c3) = face switch
        {
            0 /* +X */ => (new XYZ(x1, y0, z0), new XYZ(x1, y1, z0), new XYZ(x1, y1, z1), new XYZ(x1, y0, z1)),
            1 /* -X */ => (new XYZ(x0, y0, z0), new XYZ(x0, y0, z1), new XYZ(x0, y1, z1), new XYZ(x0, y1, z0)),
            2 /* +Y */ => (new XYZ(x0, y1, z0), new XYZ(x1, y1, z0), new XYZ(x1, y1, z1), new XYZ(x0, y1, z1)),
            3 /* -Y */ => (new XYZ(x0, y0, z0), new XYZ(x0, y0, z1), new XYZ(x1, y0, z1), new XYZ(x1, y0, z0)),
            4 /* +Z */ => (new XYZ(x0, y0, z1), new XYZ(x1, y0, z1), new XYZ(x1, y1, z1), new XYZ(x0, y1, z1)),
            _ /* -Z */ => (new XYZ(x0, y0, z0), new XYZ(x0, y1, z0), new XYZ(x1, y1, z0), new XYZ(x1, y0, z0)),
        };

        return new[] { c0, c1, c2, c3, c0 };
    }

    #endregion
}
