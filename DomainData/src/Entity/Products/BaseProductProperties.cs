using System.ComponentModel;

namespace DomainData.Entity.Products;

/// <summary>
/// One part of a product definition, tied to its product (and to a parent property where it is
/// nested).
/// </summary>
public class BaseProductProperties : BaseEntity
{
    public BaseProductProperties() { }

    public BaseProductProperties(Guid parentProductId)
    {
        ParentProductId = parentProductId;
    }

    public string Name { get; set; } = string.Empty;

    [Browsable(false)]
    public Guid ParentProductId { get; set; }

    [Browsable(false)]
    public string Kind { get; set; } = string.Empty;

    [Browsable(false)]
    public Guid? ParentPropertyId { get; set; }
}
