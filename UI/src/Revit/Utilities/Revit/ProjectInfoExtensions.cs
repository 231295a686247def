using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>Reads a project-information value by its parameter name.</summary>
public static class ProjectInfoExtensions
{
    /// <summary>
    /// The string value of the named parameter: a parameter of that name on the element, else the built-in
    /// project-information field of that name; null when the project has no such value.
    /// </summary>
    public static string GetString(this ProjectInfo info, string parameterName)
    {
        if (info == null || string.IsNullOrEmpty(parameterName)) return null;
        if (info is BuiltInCategorySet set)
            return set.Sources.Select(s => s.GetString(parameterName)).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        var parameter = info.LookupParameter(parameterName);
        if (parameter != null)
            return parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();

        var value = parameterName switch
        {
            "Project Name" => info.Name,
            "Project Number" => info.Number,
            "Project Address" => info.Address,
            "Client Name" => info.ClientName,
            "Project Issue Date" => info.IssueDate,
            "Project Status" => info.Status,
            "Organization Name" => info.OrganizationName,
            "Organization Description" => info.OrganizationDescription,
            "Building Name" => info.BuildingName,
            "Author" => info.Author,
            _ => null
        };
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
