/*
 * Builds an InvalidOperationException whose message names the shared parameter target, the
 * configured file and a capped list of names already present, and keeps the path, group and
 * definition name available as properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Revit.Utilities.Visual;

public sealed class SharedParameterCreationException : InvalidOperationException
{
    /// <summary>
    /// Caps how many existing names are quoted, so a large group still gives a readable message.
    /// </summary>
    private const int MaxNamesInMessage = 20;

    public SharedParameterCreationException(
        string configuredPath,
        string groupName,
        string definitionName,
        IReadOnlyList<string> existingNames,
        Exception? innerException = null)
        : base(BuildMessage(configuredPath, groupName, definitionName, existingNames), innerException)
    {
        ConfiguredPath = configuredPath;
        GroupName = groupName;
        DefinitionName = definitionName;
    }

    public string ConfiguredPath { get; }
    public string GroupName { get; }
    public string DefinitionName { get; }

    private static string BuildMessage(
        string configuredPath,
        string groupName,
        string definitionName,
        IReadOnlyList<string> existingNames)
    {
        // A null or empty definition name means the group itself was the target, so only the group
        // is named.
        string target = string.IsNullOrEmpty(definitionName)
            ? $"group '{groupName}'"
            : $"definition '{definitionName}' in group '{groupName}'";
        string[] shownNames = (existingNames ?? Array.Empty<string>())
            .Take(MaxNamesInMessage)
            .Select(name => $"'{name}'")
            .ToArray();
        string names = shownNames.Length == 0 ? "none" : string.Join(", ", shownNames);
        // Counts the names beyond the cap: 25 names show 20 quoted entries followed by "(+5
        // more)", while a null list counts as zero.
        int hidden = Math.Max(0, (existingNames?.Count ?? 0) - shownNames.Length);
        if (hidden > 0)
        {
            names += $" (+{hidden} more)";
        }

        return $"Revit could not create or reuse shared parameter {target} in '{configuredPath}'. " +
               $"Existing names: {names}.";
    }
}
