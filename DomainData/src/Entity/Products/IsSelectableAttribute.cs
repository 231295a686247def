namespace DomainData.Entity.Products;

/// <summary>
/// Marks whether an enum member may be offered for the user to pick; members without it are
/// selectable.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class IsSelectableAttribute : Attribute
{
    public IsSelectableAttribute(bool isSelectable = true)
    {
        IsSelectable = isSelectable;
    }

    public bool IsSelectable { get; }
}
