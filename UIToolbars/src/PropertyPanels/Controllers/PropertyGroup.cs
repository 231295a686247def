/*
 * Holds the rows of one category and relays their notifications: SendUpdate raises
 * PropertyChanged, SendUpdateOnly raises PropertyUpdated and SendCommand raises CommandStarted,
 * each only when something has subscribed.
 */
using System.ComponentModel;

namespace UIToolbars.PropertyPanels.Controllers;

public class PropertyGroup
{
    public string Category { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    private List<PropertyInfo> infos { get; set; } = new();

    public event EventHandler<PropertyInfo> PropertyUpdated;
    public event EventHandler<PropertyInfo> PropertyChanged;
    public event EventHandler<string> CommandStarted;

    public void SendUpdateOnly(PropertyInfo property)
    {
        PropertyUpdated?.Invoke(this, property);
    }

    public void SendUpdate(PropertyInfo property)
    {
        PropertyChanged?.Invoke(this, property);
    }

    public void SendCommand(string command)
    {
        CommandStarted?.Invoke(this, command);
    }

    public void AddProperty(PropertyInfo property)
    {
        // Sets the back-reference that PropertyInfo uses to raise this group's events; adding a
        // row to a second group re-points it there.
        property.Parent = this;
        infos.Add(property);
    }

    public IReadOnlyCollection<PropertyInfo> GetPropertyInfos()
    {
        return infos.AsReadOnly();
    }

    public void SetAllPropertiesReadOnly(bool readOnly = true)
    {
        foreach (var p in infos) p.ReadOnly = readOnly;
    }
}
