using System.ComponentModel;
using DomainData.Calc;
using DomainData.Entity.FileFormats;

namespace DomainData.Entity.Products.PhotometricData;

/// <summary>
/// Photometry read from an IES file: the file, its candela table and its header lines.
/// </summary>
public class IesPhotometricData : BasePhotometricData
{
    public IesPhotometricData() { }

    public IesPhotometricData(Guid parentProductId) : base(parentProductId) { }

    [Browsable(false)]
    public BaseFile IesFile { get; set; }

    [Browsable(false)]
    public CandelaData CandelaData { get; set; }

    [Browsable(false)]
    public Dictionary<string, string> HeaderData { get; set; } = [];

    [DisplayName("Test Date")]
    public string TestDate { get; set; } = string.Empty;

    /// <summary>
    /// True when the candela table has angles both ways and a value for each pair of them.
    /// </summary>
    [Browsable(false)]
    public bool Valid => CandelaData != null
        && CandelaData.HorizontalAngles.Length > 0
        && CandelaData.VerticalAngles.Length > 0
        && CandelaData.Candelas.GetLength(0) >= CandelaData.HorizontalAngles.Length
        && CandelaData.Candelas.GetLength(1) >= CandelaData.VerticalAngles.Length;

    public override bool CanCalculate => Valid;
}
