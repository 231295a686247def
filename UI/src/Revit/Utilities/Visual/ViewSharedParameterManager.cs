/*
 * Defines two exception types for shared parameter failures: one for when the configured file
 * cannot be used, and one for when a valid file still cannot create or reuse a required group or
 * definition. Both keep the configured path as a property. Each builds its message in a static
 * helper whose result goes to the base constructor. The creation message quotes at most 20
 * existing names and adds a count of the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Revit.Utilities.Visual;

/// <summary>
/// Thrown when the configured shared parameter file is unavailable.
/// </summary>
public sealed class SharedParameterFileUnavailableException : IOException
{
    /// <summary>
    /// Delegates with a null reason, so the message is only the base sentence.
    /// </summary>
    public SharedParameterFileUnavailableException(string configuredPath)
        : this(configuredPath, null)
    {
    }

    public SharedParameterFileUnavailableException(string configuredPath, string? reason, Exception? innerException = null)
        : base(BuildMessage(configuredPath, reason), innerException)
    {
        ConfiguredPath = configuredPath;
    }

    public string ConfiguredPath { get; }

    /// <summary>
    /// Appends the reason after a space only when it has non-whitespace text.
    /// </summary>
    private static string BuildMessage(string configuredPath, string? reason)
    {
        var message = $"The configured Revit shared parameter file is unavailable: '{configuredPath}'.";
        return string.IsNullOrWhiteSpace(reason) ? message : $"{message} {reason}";
    }
}

/// <summary>
/// Thrown when a valid Revit shared parameter file still cannot satisfy a required definition.
/// The message names the group and definition and lists a bounded number of existing names.
/// </summary>
public sealed class SharedParameterCreationException : InvalidOperationException
{
    /// <summary>
    /// Caps how many existing names are quoted; any remaining names are reported only as a count.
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
        // A null or empty definition name means the failure concerns the group itself.
        var targetKind = string.IsNullOrEmpty(definitionName)
            ? $"group '{groupName}'"
            : $"definition '{definitionName}' in group '{groupName}'";
        // A null list is treated as empty, which renders as "none".
        var bounded = (existingNames ?? Array.Empty<string>())
            .Take(MaxNamesInMessage)
            .Select(name => $"'{name}'")
            .ToArray();
        var rendered = bounded.Length == 0 ? "none" : string.Join(", ", bounded);
        // Example: 25 names give 20 quoted names followed by " (+5 more)".
        var hidden = Math.Max(0, (existingNames?.Count ?? 0) - bounded.Length);
        if (hidden > 0)
        {
            rendered += $" (+{hidden} more)";
        }

        return $"Revit could not create or reuse shared parameter {targetKind} in '{configuredPath}'. " +
            $"Existing names: {rendered}.";
    }
}
