using System.ComponentModel;
using DomainData.Entity.FileFormats;

namespace DomainData.Entity.Products;

/// <summary>
/// An accessory or component sold with a product, listed under it in the bill of materials.
/// </summary>
public class SubProduct : BaseProductProperties
{
    public SubProduct() { }

    public SubProduct(Guid parentProductId) : base(parentProductId) { }

    public string Catalog { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string WebsiteURL { get; set; } = string.Empty;

    [Browsable(false)]
    public BaseFile SpecSheetFile { get; set; }

    [Browsable(false)]
    public BaseFile RfaFile { get; set; }

    [DisplayName("Show In BOM")]
    public bool ShowInBOM { get; set; } = true;

    [Browsable(false)]
    public BaseFile ProductImage { get; set; }
}
