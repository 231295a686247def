/*
 * Child schedule row under a ProductData that has the same IScheduleRow shape. Its own fields
 * describe one sub-product, while IsAlternateGroup and every Parent member read through to the
 * parent, so they show parent edits at once. Quantity and LightLossFactor are fixed at -1,
 * ProductImage is null, IsMainItem is false and IsChild is true.
 */
using DomainData.Calc;
using DomainData.DrawingEntity;
using System.Drawing;
using System.IO;

namespace DomainData.Schedule;
public class SubProductData(ProductData parent) : IScheduleRow
{
    public ProductData Parent { get; } = parent;
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool HasSpecSheet { get; set; }
    public bool HasRfa { get; set; }

    public string Catalog { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Distribution { get; set; } = string.Empty;
    public float Wattage { get; set; } = 0;
    public CandelaData? CandelaData { get; set; }
    public BlockDefinition? Symbol { get; set; }
    public Color LuminaireColor { get; set; } = Color.Transparent;
    public bool ShowInBOM { get; set; } = true;
    public string IesFile { get; set; } = string.Empty;
    public Guid IesPropertyId { get; set; } = Guid.Empty;

    /// <summary>
    /// Label is another name for Name, so setting either one changes both.
    /// </summary>
    public string Label { get => Name; set => Name = value; }
    /// <summary>
    /// This is a fixed -1 rather than a count, so summing Quantity across all rows would subtract
    /// one for each child.
    /// </summary>
    public int Quantity => -1;
    public float LightLossFactor => -1;
    public string IesFilename => Path.GetFileName(IesFile);
    public byte[]? ProductImage => null;
    public bool IsLastChild { get; set; }
    public bool IsMainItem => false;
    public bool IsChild => true;
    
    public bool IsAlternateGroup => Parent.IsAlternateGroup;
    public Guid ParentGroupId => Parent.Id;
    public string ParentLabel => Parent.Label;
    public string ParentCatalog => Parent.Catalog;
    public string ParentDescription => Parent.Description;
    public string ParentManufacturer => Parent.Manufacturer;
    public double ParentWattage => Parent.Wattage;
    public int ParentQuantity => Parent.Quantity;
    public int RowIndex { get; set; }
}
