using System.ComponentModel;

namespace DomainData.Entity.Products;

/// <summary>
/// Properties that belong to one placed product (a ProductInsert) rather than to its definition.
/// </summary>
public abstract class BaseInstanceProperties
{
    public string Name { get; set; } = string.Empty;

    [Browsable(false)]
    public Guid ParentInsertId { get; set; }
}
