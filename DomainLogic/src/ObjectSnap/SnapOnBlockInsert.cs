namespace DomainLogic.ObjectSnap
{
    using System;
    using System.Collections.Generic;
    using DomainData.DrawingEntity;
    using DomainData.Entity;
    using DomainData.GeometryMath;

    /// <summary>
    /// Snap query kernel for <see cref="BlockInsert"/> entities (including <see cref="ProductInsert"/>).
    /// </summary>
    /// <remarks>
    /// <para>
    /// The pick query is transformed into the insert's local block-definition domain by its
    /// <see cref="OrientationMatrix"/>, then the same snapping kernels used for native geometry
    /// (<see cref="SnapOnMesh"/>, <see cref="SnapOnPolygon"/>) are asked. The resulting snap point, with
    /// its directions and aligned points, is transformed back to world coordinates using
    /// <see cref="OrientationMatrix.TransformLocalLocationToWorld"/>.
    /// </para>
    /// </remarks>
    internal class SnapOnBlockInsert : ISnapOnEntity
    {
        /// <summary>
        /// Each insert keeps its own kernel instances, so symbol snapping reuses them across calls
        /// rather than allocating per query.
        /// </summary>
        private readonly SnapOnMesh snapOnMesh = new SnapOnMesh();
        private readonly SnapOnPolygon snapOnPolygon = new SnapOnPolygon();

        /// <inheritdoc />
        public PickPointData? GetSnapOnEntity(
            XYZ point,
            XYZ pickOrigin,
            XYZ pickDirection,
            IDrawingEntity ent,
            List<IDrawingEntity> datas,
            List<XYZ> points,
            SnapSettings settings)
        {
            // 1) ProductInsert path: snap on the base point, otherwise on the symbol geometry.
            if (ent is ProductInsert calcInsert)
            {
                // Base point snapping uses a wider gate (twice the aperture) than symbol hits, and
                // it is checked first, so a base point near the ray always wins over any symbol
                // geometry.
                if (settings.Center && ThreeD.DistanceFromPointToRay(calcInsert.Basepoint, pickOrigin, pickDirection) < settings.Aperture * 2)
                {
                    // Passes true for forceZInPlan, so in plan view the returned base point takes
                    // the Z of the query point.
                    return SnapOnVertex.GetSnap(point, pickOrigin, pickDirection, calcInsert.Basepoint, datas, settings, true);
                }

                // If no symbol definition exists, there is nothing to snap on for this insert.
                if (calcInsert.BlockDefinition != null)
                {
                    // Convert everything into the insert's *local block-definition space*.
                    // This keeps the snapping math identical to editing a block definition itself,
                    // then transforms results back out to world space afterward.
                    var m = calcInsert.OrientationMatrix;
                    // All three inputs go through the same matrix and base point; mixing local and
                    // world values here would make the kernels compare distances across different
                    // spaces.
                    var localOrigin = m.TransformLocationToLocal(pickOrigin, calcInsert.Basepoint);

                    m = calcInsert.OrientationMatrix;
                    // Directions carry no base point, because a direction is not shifted by the
                    // insert's location.
                    var localDirection = m.TransformDirectionToLocal(pickDirection);

                    m = calcInsert.OrientationMatrix;
                    var localPoint = m.TransformLocationToLocal(point, calcInsert.Basepoint);
                    var (localDatas, localPoints) = ToLocal(datas, points, m, calcInsert.Basepoint);

                                        // Query polygons and meshes independently, accept the first “good enough”
                    // hit, then transform back into world coordinates.
                    foreach (var symbol in calcInsert.BlockDefinition.Symbol)
                    {
                        // Only Polygon and Mesh symbols are asked; any other symbol type is
                        // skipped silently.
                        if (symbol is Polygon symbolPoly)
                        {
                            // The other entities and the drawn points go in local too, so
                            // intersection and perpendicular tests stay in one space.
                            var polySnap = snapOnPolygon.GetSnapOnEntity(
                                localPoint,
                                localOrigin,
                                localDirection,
                                symbolPoly,
                                localDatas,
                                localPoints,
                                settings);

                            // The first symbol whose match lies within the aperture is returned,
                            // so symbol order decides ties rather than the closest distance.
                            if (polySnap != null && Math.Abs(polySnap.MatchDistance) < settings.Aperture)
                            {
                                m = calcInsert.OrientationMatrix;
                                var (directions, alignedPoints) = ToWorld(polySnap, m, calcInsert.Basepoint);
                                // The result reports the insert's Id, not the symbol's, so
                                // selection points at the placed product.
                                return new PickPointData(
                                    m.TransformLocalLocationToWorld(polySnap.Point, calcInsert.Basepoint),
                                    polySnap.PointType,
                                    new List<Guid> { calcInsert.Id },
                                    directions,
                                    alignedPoints);
                            }
                        }
                        else if (symbol is Mesh symbolMesh)
                        {
                            var meshSnap = snapOnMesh.GetSnapOnEntity(
                                localPoint,
                                localOrigin,
                                localDirection,
                                symbolMesh,
                                localDatas,
                                localPoints,
                                settings);

                            // Same acceptance rule as polygons: the first mesh within the aperture
                            // ends the search.
                            if (meshSnap != null && Math.Abs(meshSnap.MatchDistance) < settings.Aperture)
                            {
                                m = calcInsert.OrientationMatrix;
                                var (directions, alignedPoints) = ToWorld(meshSnap, m, calcInsert.Basepoint);
                                return new PickPointData(
                                    m.TransformLocalLocationToWorld(meshSnap.Point, calcInsert.Basepoint),
                                    meshSnap.PointType,
                                    new List<Guid> { calcInsert.Id },
                                    directions,
                                    alignedPoints);
                            }
                        }
                    }
                }
            }
            // 2) Plain BlockInsert path: snap only on the symbol's meshes, and only with end point snapping on.
            else if (ent is BlockInsert blockInsert && settings.EndPoint)
            {
                // A null definition or a null symbol list yields no snap rather than an exception.
                var blockDefinition = blockInsert.BlockDefinition;
                if (blockDefinition?.Symbol != null)
                {
                    var m = blockInsert.OrientationMatrix;
                    var localOrigin = m.TransformLocationToLocal(pickOrigin, blockInsert.Basepoint);

                    m = blockInsert.OrientationMatrix;
                    var localDirection = m.TransformDirectionToLocal(pickDirection);

                    m = blockInsert.OrientationMatrix;
                    var localPoint = m.TransformLocationToLocal(point, blockInsert.Basepoint);
                    var (localDatas, localPoints) = ToLocal(datas, points, m, blockInsert.Basepoint);

                    foreach (var symbol in blockDefinition.Symbol)
                    {
                        // Plain inserts snap only on meshes; polygons in their symbols are
                        // ignored, unlike on the product path.
                        if (symbol is not Mesh symbolMesh)
                        {
                            continue;
                        }

                        var meshSnap = snapOnMesh.GetSnapOnEntity(
                            localPoint,
                            localOrigin,
                            localDirection,
                            symbolMesh,
                            localDatas,
                            localPoints,
                            settings);

                        // Results outside the aperture are dropped, and the next mesh is tried.
                        if (meshSnap != null && Math.Abs(meshSnap.MatchDistance) < settings.Aperture)
                        {
                            m = blockInsert.OrientationMatrix;
                            var (directions, alignedPoints) = ToWorld(meshSnap, m, blockInsert.Basepoint);
                            return new PickPointData(
                                m.TransformLocalLocationToWorld(meshSnap.Point, blockInsert.Basepoint),
                                meshSnap.PointType,
                                new List<Guid> { blockInsert.Id },
                                directions,
                                alignedPoints);
                        }
                    }
                }
            }

            // Also reached for entities that are neither insert type, and for plain inserts when
            // end point snapping is off.
            return null;
        }

        /// <summary>
        /// The other polylines and the drawn points in the insert's local frame, so the symbol's
        /// intersection and perpendicular tests compare them with the local pick values.
        /// </summary>
        private static (List<IDrawingEntity> Datas, List<XYZ> Points) ToLocal(List<IDrawingEntity> datas, List<XYZ> points, OrientationMatrix m, XYZ basePoint)
        {
            XYZ Local(XYZ p) => m.TransformLocationToLocal(p, basePoint);
            var localDatas = datas.Select(IDrawingEntity (data) => data is Polyline3 polyline
                ? new Polyline3 { Id = polyline.Id, Vertices = polyline.Vertices.Select(Local).ToArray() }
                : data).ToList();
            return (localDatas, points.Select(Local).ToList());
        }

        /// <summary>
        /// The symbol snap's directions and aligned points back in world space, as its point is.
        /// </summary>
        private static (List<XYZ> Directions, List<AlignmentPoint> AlignedPoints) ToWorld(PickPointData snap, OrientationMatrix m, XYZ basePoint)
            => (snap.Directions.Select(d => OrientationMatrix.TransformLocalToWorld(d, m)).ToList(),
                snap.AlignedPoints.Select(a => new AlignmentPoint(a.Points.Select(p => m.TransformLocalLocationToWorld(p, basePoint)).ToList())).ToList());
    }
}
