/*
 * A named scene entity that holds per-luminaire-definition parameters, the included calc area Ids,
 * the value type to display, and the default and outdoor flags. It is built only through the
 * internal CreateScene factories. Apart from DisplayedValues, it is changed only through the
 * internal Update methods, because its other setters are protected.
 */
using static DomainData.Calc.Point;
using DomainData.Entity;

namespace DomainData.Scene;


public class SceneDefinition : BaseEntity
{
    public bool IsDefault { get; protected set; }
    public bool IsOutdoor { get; protected set; }
    public string Name { get; protected set; } = "Scene";
    public Dictionary<Guid, LuminaireParameters> IncludedLuminaireDefinitionSettings { get; protected set; } = [];
    public List<Guid> IncludedCalcAreas { get; protected set; } = [];
    public CalcValueType DisplayedValues { get; set; } = CalcValueType.TotalIlluminance;

    private SceneDefinition() { }
    private SceneDefinition(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Uses the parameterless base constructor, so the Id comes from BaseEntity, while the other
    /// overload passes the Id in explicitly.
    /// </summary>
    internal static SceneDefinition CreateScene(string name, bool isDefault = false, CalcValueType displayValues = CalcValueType.TotalIlluminance, bool isOutdoor = false)
    {
        return new SceneDefinition()
        {
            Name = name,
            IsDefault = isDefault,
            IncludedLuminaireDefinitionSettings = [],
            IncludedCalcAreas = [],
            DisplayedValues = displayValues,
            IsOutdoor = isOutdoor
        };
    }
    /// <summary>
    /// Stores the passed list and dictionary by reference, so later changes the caller makes to
    /// them also show up in the scene.
    /// </summary>
    internal static SceneDefinition CreateScene(Guid id, string name, bool isDefault, List<Guid> includedCalcAreas, Dictionary<Guid, LuminaireParameters> includedLuminaireDefinitionSettings, CalcValueType displayValues = CalcValueType.TotalIlluminance, bool isOutdoor =false)
    {
        return new SceneDefinition(id)
        {
            Name = name,
            IsDefault = isDefault,
            IncludedCalcAreas = includedCalcAreas,
            IncludedLuminaireDefinitionSettings = includedLuminaireDefinitionSettings,
            DisplayedValues = displayValues,
            IsOutdoor = isOutdoor
        };
    }
    /// <summary>
    /// Only this path checks the name. A null, empty or whitespace name throws and keeps the old
    /// name, while the factories assign Name without this check.
    /// </summary>
    internal void UpdateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Scene name cannot be empty or whitespace.", nameof(name));

        Name = name;
    }

    internal void UpdateIsDefault(bool isDefault)
    {
        IsDefault = isDefault;
    }
    /// <summary>
    /// Replaces the whole dictionary by reference rather than merging entries.
    /// </summary>
    internal void UpdateLuminaireSettings(Dictionary<Guid, LuminaireParameters> settings)
    {
        IncludedLuminaireDefinitionSettings = settings;
    }
    internal void UpdateCalcAreas(List<Guid> areas)
    {
        IncludedCalcAreas = areas;
    }
}
public class SceneSettings : BaseEntity
{
    public Guid? ActiveScene { get; set; } = null;
}
