using System.ComponentModel;
using DomainData.DrawingEntity;
using System.Drawing;
using DomainData.Entity.FileFormats;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;

namespace DomainData.Entity.Products;

/// <summary>
/// A product in the project's catalogue: what it is, the symbol it is drawn with, its photometric
/// web and the properties that make it up (luminaire, photometry, sub-products, alternates).
/// </summary>
public class BaseProductDefinition : BaseEntity
{
    public string Label { get; set; } = string.Empty;
    public string Catalog { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    [DisplayName("Light Loss Factor")]
    public float LightLossFactor { get; set; } = 1;

    [Browsable(false)]
    public string RevitHostType { get; set; } = string.Empty;

    [Browsable(false)]
    public BlockDefinition Symbol { get; set; } = new BlockDefinition(Guid.Empty);

    [Browsable(false)]
    public BlockDefinition PhotometricWeb { get; set; }

    public string WebsiteURL { get; set; } = string.Empty;

    [Browsable(false)]
    public BaseFile SpecSheetFile { get; set; }

    [Browsable(false)]
    public BaseFile ProductImage { get; set; }

    [Browsable(false)]
    public RfaFile RfaFile { get; set; }

    [Browsable(false)]
    public List<BaseProductProperties> Properties { get; set; } = [];

    public bool HasProperty<T>() where T : BaseProductProperties => Properties.Exists(x => x is T);

    public List<T> GetProperties<T>() where T : BaseProductProperties => Properties.OfType<T>().ToList();

    /// <summary>
    /// The input power of all the product's photometric parts together.
    /// </summary>
    [Browsable(false)]
    public double Wattage => GetProperties<BasePhotometricData>().Sum(p => p.Wattage);

    /// <summary>
    /// Whether any of its photometry can be calculated.
    /// </summary>
    [Browsable(false)]
    public bool IsCalcable => GetProperties<BasePhotometricData>().Any(p => p.CanCalculate);

    /// <summary>
    /// The colour of the first luminaire body; white when there is none.
    /// </summary>
    [Browsable(false)]
    public Color? LuminaireColor
    {
        get => GetProperties<BaseLuminaire>().FirstOrDefault()?.LuminaireColor;
        set { foreach (var l in GetProperties<BaseLuminaire>()) l.LuminaireColor = value; }
    }

    public T GetProperty<T>() where T : BaseProductProperties => Properties.OfType<T>().FirstOrDefault();

    public override string ToString() => Label;
}
