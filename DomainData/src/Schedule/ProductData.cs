/*
 * Schedule row for one luminaire product that combines fixture text, the photometry file, wattage,
 * quantity and audit results, and holds child SubProductData rows. As an IScheduleRow it always
 * reports itself as a main item, and its Parent members return its own values, so a grid can treat
 * parent and child rows alike. PropertyChanged is raised only for IsExpanded and IsAlternateGroup;
 * the other setters raise nothing.
 */
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Entity.Audit;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.Json.Serialization;

namespace DomainData.Schedule;

/// <summary> Luminaire information for scheduling.  Derived from fixture and IES information. </summary>
public class ProductData : INotifyPropertyChanged, IScheduleRow
{
    public Guid Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Catalog { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Distribution { get; set; } = string.Empty;
    public byte[] ProductImage { get; set; }
    public string IesFile { get; set; } = string.Empty;
    /// <summary>
    /// Holds just the file-name part of IesFile; an empty path gives an empty name.
    /// </summary>
    public string IesFilename => Path.GetFileName(IesFile);
    public float LightLossFactor { get; set; }
    private float wattage;
    /// <summary>
    /// Rounds to one decimal on each read but keeps the unrounded value, so ParentWattage also sees
    /// the rounded figure.
    /// </summary>
    public float Wattage { get => MathF.Round(wattage, 1); set => wattage = value; }
    public int Quantity { get; set; }
    public CandelaData? CandelaData { get; set; }
    public BlockDefinition? Symbol { get; set; }
    public Color LuminaireColor { get; set; } = Color.Transparent;
    public bool ShowInBOM { get; set; }=true;
    public List<PhotometryData>? SampleList { get; set; }
    public Guid IesPropertyId { get; set; } = Guid.Empty;

    public List<IAuditResult>? Warnings { get; set; }
    public List<IAuditResult>? Errors { get; set; }

    public List<SubProductData>? SubProducts { get; set; }
    /// <summary>
    /// IsChild, HasChildren and ParentProductId are plain settable values here, unlike in
    /// SubProductData, where IsChild is fixed at true.
    /// </summary>
    public bool IsChild { get; set; }
    public bool IsLastChild { get; set; }
    public bool IsPlaceHolder { get; set; }

    private bool isExpanded;
    public bool IsExpanded
    {
        get => isExpanded;
        // Raises the event only when the value actually changes, and IsAlternateGroup below
        // follows the same rule.
        set { if (isExpanded != value) { isExpanded = value; PropertyChanged?.Invoke(this, new(nameof(IsExpanded))); } }
    }

    public Guid? ParentProductId { get; set; }
    public bool HasChildren { get; set; }

    private bool isAlternateGroup;


    public bool IsAlternateGroup
    {
        get => isAlternateGroup;
        set
        {
            if (isAlternateGroup != value)
            {
                isAlternateGroup = value;
                PropertyChanged?.Invoke(this, new(nameof(IsAlternateGroup)));
            }
        }
    }

    public bool IsMainItem => true;
    public Guid ParentGroupId => Id;
    public string ParentLabel => Label; 
    public string ParentCatalog => Catalog; 
    public string ParentDescription => Description; 
    public string ParentManufacturer => Manufacturer; 
    public double ParentWattage => Wattage;
    public int ParentQuantity => Quantity;
    public int RowIndex { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
