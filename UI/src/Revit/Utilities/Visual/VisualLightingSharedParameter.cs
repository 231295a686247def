using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;

namespace Revit.Utilities.Visual;

/// <summary>
/// The shared parameters Visual Lighting defines in the host's shared parameter file: the file
/// itself (configured and writable), a group in it, and definitions in a group, each reused when it
/// already exists.
/// </summary>
public static class VisualLightingSharedParameter
{
    /// <summary>The group Visual's own luminaire flags are defined in.</summary>
    public const string GroupName = "Visual Lighting";

    /// <summary>
    /// The configured shared parameter file, opened. Throws <see cref="SharedParameterFileUnavailableException"/>
    /// when none is configured, it is missing or it cannot be written.
    /// </summary>
    public static DefinitionFile RequireWritableSharedParameterFile(ILogger? logger = null)
    {
        var application = RevitApiContext.Application;
        var filename = application.SharedParametersFilename;
        if (string.IsNullOrWhiteSpace(filename) || !File.Exists(filename))
        {
            var missing = new SharedParameterFileUnavailableException(filename ?? string.Empty, "No shared parameter file is configured, or the file does not exist.");
            logger?.LogError(missing, "Shared parameter file is unavailable at {Path}", filename);
            throw missing;
        }
        SharedParameterFileAccess.RequireWritable(filename, logger);
        return application.OpenSharedParameterFile()
            ?? throw new SharedParameterFileUnavailableException(filename, "Revit could not open the file.");
    }

    public static DefinitionGroup GetOrCreateGroup(DefinitionFile file, string groupName, ILogger? logger = null)
    {
        var group = file.Groups.get_Item(groupName);
        if (group is not null) return group;
        try
        {
            return file.Groups.Create(groupName);
        }
        catch (Exception ex)
        {
            var error = new SharedParameterCreationException(file.Filename, groupName, string.Empty, file.Groups.Select(g => g.Name).ToList(), ex);
            logger?.LogError(error, "Shared parameter group {Group} could not be created", groupName);
            throw error;
        }
    }

    public static Definition GetOrCreateDefinition(DefinitionFile file, DefinitionGroup group, string name, ExternalDefinitionCreationOptions options, ILogger? logger = null)
    {
        var definition = group.Definitions.get_Item(name);
        if (definition is not null) return definition;
        try
        {
            return group.Definitions.Create(options);
        }
        catch (Exception ex)
        {
            var error = new SharedParameterCreationException(file.Filename, group.Name, name, group.Definitions.Select(d => d.Name).ToList(), ex);
            logger?.LogError(error, "Shared parameter {Name} could not be created in group {Group}", name, group.Name);
            throw error;
        }
    }

    /// <summary>
    /// A yes/no luminaire flag of the given name in the Visual Lighting group. While the active
    /// document is being modified, its shared parameter element is made as well, so that view
    /// filters can name it.
    /// </summary>
    public static ExternalDefinition SharedParameterDefinition(string name, ILogger? logger = null)
    {
        var file = RequireWritableSharedParameterFile(logger);
        var group = GetOrCreateGroup(file, GroupName, logger);
        var definition = (ExternalDefinition)GetOrCreateDefinition(
            file, group, name, new ExternalDefinitionCreationOptions(name, SpecTypeId.Boolean.YesNo), logger);
        var document = Context.ActiveDocument;
        if (document is { IsModifiable: true, IsFamilyDocument: false })
            SharedParameterElement.Create(document, definition);
        return definition;
    }
}
