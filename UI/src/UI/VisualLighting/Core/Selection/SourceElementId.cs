namespace UI.VisualLighting.Core.Selection;

/// <summary>The id of a picked element (or type) in the document that holds it (a link's document for a linked pick).</summary>
public readonly record struct SourceElementId(long Value);
