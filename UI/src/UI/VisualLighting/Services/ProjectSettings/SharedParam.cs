namespace UI.VisualLighting.Services;

/// <summary>One named value of a settings row (<see cref="ProjectSettingRepository"/>).</summary>
public sealed class SharedParam
{
    public SharedParam(string name) => Name = name;

    public string Name { get; }

    /// <summary>The row's value in the given language switch, else its plain value; null when the row has none.</summary>
    public string? GetLocalValue(ProjectSettingRow row, string valSwitch) =>
        row.Values.TryGetValue(Name + "." + valSwitch, out var local) ? local
        : row.Values.TryGetValue(Name, out var plain) ? plain
        : null;
}
