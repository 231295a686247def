/*
 * Wraps a block definition's converted sub-entities in one display block by calling
 * BlockConversionHelpers.ToBlock with the non-product flag, so each nested item is dispatched at
 * z-index 0.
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
/// Converts a <see cref="BlockDefinition"/> drawing entity to a display <see cref="Display.Entities.Block"/>.
/// </summary>
internal sealed class BlockDefinitionConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(BlockDefinition);

    public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity,
        DisplayConversionContext context, int zIndex = 0)
    {
        var blockDef = (BlockDefinition)entity;
        var aggregateItem = new List<Display.Entities.Entity>();

        var block = BlockConversionHelpers.ToBlock(id, blockDef, false, context);
        // ToBlock returns null when the definition has no symbol items, in which case the result
        // is an empty list rather than an empty block.
        if (block is not null)
            aggregateItem.Add(block);

        return aggregateItem;
    }
}
