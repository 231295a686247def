/*
 * One row of the property panel that can stand for several selected objects. It keeps a container
 * per object, the value read from the first object and a pending edit; edits are refused while
 * ReadOnly, otherwise they notify the parent group through one of two events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DomainData.Project;

namespace UIToolbars.PropertyPanels.Controllers;

public class PropertyInfo
{
    public string Name { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string ToolTip { get; set; } = string.Empty;

    public object SourceObject { get; set; }

    public Type RenderType { get; set; }

    public bool ReadOnly { get; set; }

    public int Order { get; set; }

    public object OriginalValue { get; set; }

    public string UnitLabel => Units.GetUnitAbbreviation(UnitType);

    public Units.UnitKind UnitType { get; set; }

    private List<PropertyContainer> PropertyObjects { get; set; } = new();

    private object CurrentValue { get; set; }

    public bool Changed { get; private set; }

    public PropertyGroup Parent { get; set; }

    /// <summary>
    /// Compares every value with the first non-null one: 5, 5, 7 gives true; leading nulls are
    /// skipped, but a null after a non-null counts as different.
    /// </summary>
    public bool HasMixedValues()
    {
        object firstValue = null;
        foreach (var c in PropertyObjects)
        {
            if (firstValue == null)
                firstValue = c.GetValue();
            else if (!Equals(firstValue, c.GetValue())) return true;
        }

        return false;
    }

    public void UpdateValue(object value)
    {
        if (!ReadOnly)
        {
            CurrentValue = value;
            Changed = true;
            Parent?.SendUpdate(this);
        }
    }

    public void UpdateValueOnly(object value)
    {
        if (!ReadOnly)
        {
            CurrentValue = value;
            Changed = true;
            Parent?.SendUpdateOnly(this);
        }
    }

    /// <summary>
    /// Once any edit is accepted the edited value wins, even if equal to the original.
    /// </summary>
    public object GetCurrentValue()
    {
        if (Changed)
            return CurrentValue;
        return OriginalValue;
    }

    internal ReadOnlyCollection<PropertyContainer> GetPropertyContainers()
    {
        return PropertyObjects.AsReadOnly();
    }

    public void AddToPropertyList(PropertyDescriptor propDesc, object obj)
    {
        if (propDesc == null)
            return;

        PropertyObjects.Add(new PropertyContainer(propDesc, obj));
    }
}
