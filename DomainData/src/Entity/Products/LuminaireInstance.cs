using System.ComponentModel;

namespace DomainData.Entity.Products;

/// <summary>
/// Per-luminaire settings of a placed luminaire. A null light loss factor means the definition's
/// factor applies.
/// </summary>
public class LuminaireInstance : BaseInstanceProperties
{
    public LuminaireInstance()
    {
        Name = "Luminaire";
    }

    [DisplayName("Light Loss Factor")]
    public double? LightLossFactor { get; set; }
}
