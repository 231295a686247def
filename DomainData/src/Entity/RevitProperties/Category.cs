/*
 * Holds one host model category as an entity: its label, whether it is displayed, which known
 * category it is and how the calculation treats it. A category is built either from a stored id or
 * from a label and a known category. CheckCategory maps a host built-in category id to a known
 * category, and any unlisted id falls back to NamedUnknown. CalcSetting reads and writes a private
 * field that starts at Default.
 */
using System.ComponentModel;

namespace DomainData.Entity.RevitProperties;

/// <summary>
/// A host model category (walls, floors, luminaires...) with whether it is shown and how the
/// calculation treats the surfaces in it.
/// </summary>
public class Category : BaseEntity
{
    /// <summary>
    /// NamedUnknown is the first member, so it is the zero value. The NamedCategory default and
    /// CheckCategory's fallback both use it.
    /// </summary>
    public enum KnownCategory
    {
        NamedUnknown,
        Ceilings,
        Curtain_Panels,
        Doors,
        Entourage,
        Excluded,
        Floors,
        Furniture,
        Generic,
        Glazing,
        Light,
        Obstructions,
        Other,
        Planting,
        Roofs,
        RoomSeparation,
        Shade,
        Site,
        Walls,
        WindowShade,
        Windows,
        Zone,
        /// <summary>The host's own name for Ceilings.</summary>
        OST_Ceilings = Ceilings
    }

    /// <summary>
    /// Default is the zero value, which matches the field's starting setting.
    /// </summary>
    public enum CalculationSetting
    {
        Default,
        None,
        On,
        Hidden,
        BlockingOnly,
        DisplayOnly,
        EmitOnly,
        EmitReflect,
        ReflectOnly,
        Simplified,
        BuildAuto,
        Floor,
        Ceiling,
        Use
    }

    private CalculationSetting calcSetting = CalculationSetting.Default;

    public Category() { }

    public Category(Guid id) : base(id) { }

    /// <summary>
    /// No id is set here; only the label and known category are given.
    /// </summary>
    public Category(string label, KnownCategory namedCategory)
    {
        Label = label;
        NamedCategory = namedCategory;
    }

    public string Label { get; set; } = string.Empty;

    public bool IsDisplayed { get; set; } = true;

    [Browsable(false)]
    public KnownCategory NamedCategory { get; set; } = KnownCategory.NamedUnknown;

    /// <summary>
    /// The property passes straight through to calcSetting with no checks, so any enum value is
    /// stored, including one cast from an undefined number.
    /// </summary>
    public CalculationSetting CalcSetting { get => calcSetting; set => calcSetting = value; }

    public override string ToString() => Label;

    /// <summary>
    /// The known category of a host built-in category id; ids not listed are NamedUnknown.
    /// </summary>
    public static KnownCategory CheckCategory(long revitId) => revitId switch
    {
        -2000011 => KnownCategory.Walls,
        -2000014 => KnownCategory.Windows,
        -2000023 => KnownCategory.Doors,
        -2000032 => KnownCategory.Floors,
        -2000035 => KnownCategory.Roofs,
        -2000038 => KnownCategory.Ceilings,
        -2000040 => KnownCategory.Planting,
        -2000080 => KnownCategory.Furniture,
        -2000151 => KnownCategory.Generic,
        -2000170 => KnownCategory.Curtain_Panels,
        -2001120 => KnownCategory.Light,
        -2001340 => KnownCategory.Site,
        _ => KnownCategory.NamedUnknown,
    };
}
