using System.ComponentModel;
using System.Drawing;

namespace DomainData.Entity.RevitProperties;

/// <summary>
/// A material from the host model, with its colour and the reflectance the calculation uses.
/// </summary>
public class Material : BaseEntity, IMaterial
{
    public Material()
    {
        VisualReflectance = new VisualReflectance();
    }

    [Browsable(false)]
    public long RevitId { get; set; }

    public string Name { get; set; } = string.Empty;

    [Browsable(false)]
    public string MaterialClass { get; set; } = string.Empty;

    public Color Color { get; set; }

    /// <summary>
    /// The colour with alpha from opacity (1 − transmittance), as OverrideMaterial shows it.
    /// </summary>
    [Browsable(false)]
    public Color VisualColor => Color.FromArgb((int)OverrideMaterial.GetByteFromPercent(1 - VisualReflectance.Transmittance), Color.R, Color.G, Color.B);

    [Browsable(false)]
    public int Shininess { get; set; }

    [Browsable(false)]
    public int Smoothness { get; set; }

    [Browsable(false)]
    public int Transparency { get; set; }

    [Category("Visual Reflectance")]
    public VisualReflectance VisualReflectance { get; set; }

    public override string ToString() => Name;
}
