using System.ComponentModel;

namespace DomainData.Entity.Products.PhotometricData;

/// <summary>
/// Photometry taken from a host model family's light source definition.
/// </summary>
public class RevitPhotometricData : BasePhotometricData
{
    public RevitPhotometricData() { }

    public RevitPhotometricData(Guid parentProductId) : base(parentProductId) { }

    [Browsable(false)]
    public string RevitShapePlusDistribution { get; set; } = string.Empty;
}
