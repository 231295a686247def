namespace UI.VisualLighting.Services;

/// <summary>The values the Project page reads from the settings rows.</summary>
public static class SharedParams
{
    public static readonly SharedParam StateCalculationGuid = new("StateCalculationGuid");
    public static readonly SharedParam ElementGuid = new("ElementGuid");
    public static readonly SharedParam Name = new("Name");
    public static readonly SharedParam ElementId = new("ElementId");
    public static readonly SharedParam Alias = new("Alias");
}
