using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DomainData.DrawingEntity;
using Display.AttributeSystem;

namespace UIDrawing.Controllers;

/// <summary>
/// Mutable context threaded through a single display conversion pass.
/// Carries shared cached lookups and the dispatch function for recursive block handling.
/// </summary>
internal sealed class DisplayConversionContext
{
    /// <summary>Display settings used during conversion.</summary>
    public DisplaySettings DisplaySettings { get; }

    /// <summary>Allocates display ids for entity ids.</summary>
    public IDisplayIdMap IdMap { get; }

    /// <summary>Style applied to polygon edge outlines.</summary>
    public WireAt PolygonEdgeStyle { get; set; }

    /// <summary>Style applied to region edge outlines.</summary>
    public WireAt RegionEdgeStyle { get; }

    /// <summary>
    /// Dispatch function used by the block converters to convert nested sub-entities.
    /// </summary>
    public required Func<uint, IDrawingEntity, int, List<Display.Entities.Entity>> Dispatch { get; init; }

    /// <summary>
    /// Cached face attributes keyed by ARGB colour.
    /// </summary>
    public ConcurrentDictionary<int, FaceAt> FaceAts { get; } = new();

    /// <summary>
    /// Cached fill attributes keyed by ARGB colour.
    /// </summary>
    public ConcurrentDictionary<int, FillAt> FillAts { get; } = new();

    /// <summary>
    /// Converted block definitions keyed by block definition id.
    /// </summary>
    public ConcurrentDictionary<Guid, Display.Entities.Block> BlockDefLookup { get; } = new();

    /// <summary>
    /// Converted photometric webs keyed by web id.
    /// </summary>
    public ConcurrentDictionary<Guid, Display.Entities.Block> WebLookup { get; } = new();

    /// <summary>
    /// Brightness mapper available to the converters.
    /// </summary>
    public BartelsonBrightness BrightnessMapper { get; set; }

    /// <summary>
    /// Warning icon image, when loaded.
    /// </summary>
    public Display.PixelData WarningIcon { get; set; }

    /// <summary>
    /// Dispatch is required and must be set through the initializer; the lookups start empty for
    /// each pass.
    /// </summary>
    public DisplayConversionContext(
        DisplaySettings displaySettings,
        IDisplayIdMap idMap,
        WireAt polygonEdgeStyle,
        WireAt regionEdgeStyle)
    {
        DisplaySettings = displaySettings;
        IdMap = idMap;
        PolygonEdgeStyle = polygonEdgeStyle;
        RegionEdgeStyle = regionEdgeStyle;
    }
}
