namespace UI.VisualLighting.Common.Items
{
    /// <summary>
    /// One entry of the scope-box drop-down (<c>IProjectScopeBoxContext.ScopeBoxOptions</c>).
    /// No caller reads a member of it yet.
    /// </summary>
    public sealed class ScopeBoxOption
    {
    }
}
