using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>A row of the settings repository: the element it describes (null id: the project) and its values.</summary>
public sealed class ProjectSettingRow
{
    public ProjectSettingRow(ElementId? id, string category)
    {
        Id = id;
        Category = category;
    }

    public ElementId? Id { get; }

    public string Category { get; }

    public Dictionary<string, string> Values { get; } = new();
}
