/*
 * Turns a block insert into an assembly instance that places a shared display block through the
 * insert's transform. The block is built and cached in the context the first time its definition
 * id is seen. If the insert has no definition, a red cross point is drawn at the base point. If
 * the definition converts to nothing, a red asterisk is drawn instead, which keeps the two failure
 * cases apart.
 */
using System;
using System.Collections.Generic;
using Display;
using Math = Display.Math;
using Display.AttributeSystem;
using Display.Entities;
using DomainData.DrawingEntity;

namespace UIDrawing.Controllers;

/// <summary>
/// Converts a <see cref="BlockInsert"/> drawing entity to a display <see cref="AssemblyInstance"/>
/// or fallback geometry, and lazily registers the block definition block.
/// </summary>
internal sealed class BlockInsertConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(BlockInsert);

    public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity,
        DisplayConversionContext context, int zIndex = 0)
    {
        var blockInsert = (BlockInsert)entity;
        var aggregateItem = new List<Display.Entities.Entity>();

        if (blockInsert.BlockDefinition is null)
        {
            var cg = new Display.Entities.Point(id,
                Converters.XYZToDisplay(blockInsert.Basepoint),
                new PointAt(new Display.Math.ColorRGBA(255, 0, 0), PointStyle.cross));
            aggregateItem.Add(cg);
            return aggregateItem;
        }

        // On a cache hit, later inserts of the same definition reuse the already converted block
        // without converting it again.
        if (!context.BlockDefLookup.TryGetValue(blockInsert.BlockDefinition.Id, out var blockRef))
        {
            BlockConversionHelpers.PrepareBlockReference(blockInsert, context);
            // PrepareBlockReference only caches a non-null block, so a second miss means the
            // definition has no symbol items.
            if (!context.BlockDefLookup.TryGetValue(blockInsert.BlockDefinition.Id, out blockRef))
            {
                var cg = new Display.Entities.Point(id,
                    Converters.XYZToDisplay(blockInsert.Basepoint),
                    new PointAt(new Display.Math.ColorRGBA(255, 0, 0), PointStyle.asterisk));
                aggregateItem.Add(cg);
                return aggregateItem;
            }
        }

        // The plane built from the transform is what positions and orients the shared block for
        // this particular insert.
        var plane = Converters.PlaneFromCoordAndMatrix(blockInsert.Transform);

        var ai = new AssemblyInstance(id, plane, blockRef);
        aggregateItem.Add(ai);

        return aggregateItem;
    }
}
