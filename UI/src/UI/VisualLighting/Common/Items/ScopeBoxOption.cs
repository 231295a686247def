namespace UI.VisualLighting.Common.Items
{
    /// <summary>
    /// One entry of the scope-box drop-down (<c>IProjectScopeBoxContext.ScopeBoxOptions</c>): a scope box of the
    /// document by name and element id. The drop-down shows its name.
    /// </summary>
    public sealed class ScopeBoxOption
    {
        public ScopeBoxOption(string name, long elementId)
        {
            Name = name;
            ElementId = elementId;
        }

        public string Name { get; }
        public long ElementId { get; }

        public override string ToString() => Name;
    }
}
