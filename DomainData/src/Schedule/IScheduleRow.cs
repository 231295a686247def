/*
 * Read-only row for a schedule of light fixtures, giving product identity, electrical and
 * photometric data, an image, a colour and a drawing symbol. Rows can sit in groups: flags mark
 * main items, children, alternate groups and bill-of-materials visibility, the parent fields carry
 * the group item's own data, and RowIndex gives the row's position.
 */
using DomainData.Calc;
using DomainData.DrawingEntity;
using System;
using System.Drawing;

namespace DomainData.Schedule;

public interface IScheduleRow
{
    public Guid Id { get; }
    public string Label { get; }
    public string Catalog { get; }
    public string Description { get; }
    public string Distribution { get; }
    public string Manufacturer { get; }
    public float Wattage { get; }
    public int Quantity { get; }
    public float LightLossFactor { get; }
    public string IesFile { get; }
    public string IesFilename { get; }
    public Guid IesPropertyId { get; }

    public byte[] ProductImage { get; }
    public Color LuminaireColor { get; }

    public CandelaData CandelaData { get; }

    public BlockDefinition Symbol { get; }

    public bool IsMainItem { get; }
    public bool IsChild { get; }
    public bool ShowInBOM { get; }
    public Guid ParentGroupId { get; }
    public bool IsAlternateGroup { get; }
    public string ParentLabel { get; }
    public string ParentCatalog { get; }
    public string ParentDescription { get; }
    public string ParentManufacturer { get; }
    public double ParentWattage { get; }
    public int ParentQuantity { get; }
    public int RowIndex { get; }
}
