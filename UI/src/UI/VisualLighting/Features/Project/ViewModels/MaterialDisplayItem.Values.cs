using System.Windows.Media;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The values a material row edits, and the originals IsModified compares them with.
/// </summary>
public partial class MaterialDisplayItem
{
    private SolidColorBrush _colorBrush;
    private bool _hasWarpMaterial;
    private string _reflectance;
    private string _transmittance;
    private double? _transmittanceValue;

    public SolidColorBrush OriginalColorBrush { get; set; }
    public double OriginalReflectanceValue { get; set; }
    public double? OriginalTransmittanceValue { get; set; }
}
