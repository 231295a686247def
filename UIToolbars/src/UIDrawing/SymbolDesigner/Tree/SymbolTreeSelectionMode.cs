namespace UIDrawing.SymbolDesigner.Tree
{
    /// <summary>
    /// Whether selecting a tree node also selects its descendants.
    /// </summary>
    public enum SymbolTreeSelectionMode
    {
        IncludeDescendants = 0,
        NodeOnly = 1,
        // Names the symbol designer uses for the same two modes.
        WithSubAssemblies = IncludeDescendants,
        PropertyEntityOnly = NodeOnly,
    }
}
