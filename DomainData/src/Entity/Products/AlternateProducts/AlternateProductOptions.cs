namespace DomainData.Entity.Products.AlternateProducts;

/// <summary>
/// The products that may stand in for this one.
/// </summary>
public class AlternateProductOptions : BaseProductProperties
{
    public AlternateProductOptions() { }

    public AlternateProductOptions(Guid parentProductId) : base(parentProductId) { }

    public List<BaseProductDefinition> AlternateProducts { get; set; } = [];
}
