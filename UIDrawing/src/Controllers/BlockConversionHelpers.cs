using System.Collections.Generic;
using Display;
using Math = Display.Math;
using Display.AttributeSystem;
using Display.Entities;
using DomainData.DrawingEntity;

namespace UIDrawing.Controllers;

/// <summary>
/// Shared helper methods used by block converters.
/// </summary>
internal static class BlockConversionHelpers
{
    /// <summary>
    /// Converts a block definition (and its sub-entities) to a display Block.
    /// </summary>
    internal static Block? ToBlock(uint id, BlockDefinition? blockDef, bool isProduct, DisplayConversionContext context)
    {
        // A definition with no symbol entities yields no block, and callers treat null as "nothing
        // to display" rather than an error.
        if (blockDef is null || blockDef.Symbol is null || blockDef.Symbol.Count == 0)
            return null;
        var aggregateItem = new List<Display.Entities.Entity>();

        // Product symbols draw on z-index 2 so they sit above ordinary block geometry at 0.
        int zIndex = isProduct ? 2 : 0;

        // Sub-entity ids are local to this block and start at 1, so they only need to be unique
        // within the block, not across the drawing.
        var subId = 1u;
        foreach (var item in blockDef.Symbol)
        {
            // All three branches dispatch the same way; nested definitions and inserts recurse
            // through the context's dispatcher.
            if (item is BlockInsert)
                aggregateItem.AddRange(context.Dispatch(subId++, item, zIndex));
            else if (item is BlockDefinition bd)
                aggregateItem.AddRange(context.Dispatch(subId++, bd, zIndex));
            else
                aggregateItem.AddRange(context.Dispatch(subId++, item, zIndex));
        }

        return new Display.Entities.Block(id, aggregateItem);
    }

    /// <summary>
    /// Ensures the block definition referenced by a BlockInsert is pre-cached in the context lookup table.
    /// </summary>
    internal static void PrepareBlockReference(BlockInsert blockInsert, DisplayConversionContext context)
    {
        // The lookup check stops a shared definition from being converted more than once and from
        // getting a second display id.
        if (blockInsert.BlockDefinition is not null &&
            !context.BlockDefLookup.ContainsKey(blockInsert.BlockDefinition.Id))
        {
            var blockDisplay = ToBlock(
                context.IdMap.Add(blockInsert.BlockDefinition.Id),
                blockInsert.BlockDefinition,
                blockInsert is ProductInsert,
                context);
            // An empty definition is never cached, so each insert of it retries the conversion and
            // falls back to its own marker.
            if (blockDisplay is not null)
                context.BlockDefLookup.TryAdd(blockInsert.BlockDefinition.Id, blockDisplay);
        }
    }

    /// <summary>
    /// Ensures the photometric web referenced by a ProductInsert is pre-cached in the context lookup table.
    /// </summary>
    internal static void PrepareWebReference(ProductInsert productInsert, DisplayConversionContext context)
    {
        // Webs are cached separately from block definitions, so the same id can appear in both
        // tables without clashing.
        if (productInsert.PhotometricWeb is not null &&
            !context.WebLookup.ContainsKey(productInsert.PhotometricWeb.Id))
        {
            var webDisplay = ToBlock(
                context.IdMap.Add(productInsert.PhotometricWeb.Id),
                productInsert.PhotometricWeb,
                true,
                context);
            if (webDisplay is not null)
                context.WebLookup.TryAdd(productInsert.PhotometricWeb.Id, webDisplay);
        }
    }

    /// <summary>
    /// Loads the embedded warning icon as a PixelData and caches it in the context.
    /// </summary>
    internal static void LoadWarningPixelData(DisplayConversionContext context)
    {
        // A missing or unreadable resource leaves WarningIcon unset instead of failing the
        // conversion pass.
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = "UIDrawing.Resources.warning.png";
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                using var bitmap = new System.Drawing.Bitmap(stream);
                context.WarningIcon = new PixelData(bitmap, "auditWarning");
            }
        }
        catch
        {
        }
    }
}
