using System;
using System.Collections.Generic;
using Turbolift.WarpClasses;

namespace VisualRevitAddin.Commands;

/// <summary>
/// Helper class to store scene IDs for dynamic scene commands.
/// </summary>
public static class SceneCommandHelper
{
    /// <summary>
    /// Being static, these mappings are shared by all commands and remain until Clear is called.
    /// </summary>
    private static readonly Dictionary<int, Guid> SceneIds = new Dictionary<int, Guid>();

    /// <summary>
    /// Registers a scene ID for a specific index (0-9).
    /// </summary>
    /// <param name="index">The scene index (0-9).</param>
    /// <param name="sceneId">The scene GUID.</param>
    public static void RegisterScene(int index, Guid sceneId)
    {
        // Registering an index again replaces its previous ID, and the index range is not checked.
        SceneIds[index] = sceneId;
    }

    /// <summary>
    /// Gets the scene ID for a specific index.
    /// </summary>
    /// <param name="index">The scene index (0-9).</param>
    /// <returns>The scene GUID, or null if not found.</returns>
    public static Guid? GetSceneId(int index)
    {
        // An index with no registered ID returns null rather than Guid.Empty, so callers can tell
        // it apart.
        return SceneIds.TryGetValue(index, out Guid sceneId) ? sceneId : (Guid?)null;
    }

    /// <summary>
    /// Clears all registered scene IDs.
    /// </summary>
    public static void Clear()
    {
        SceneIds.Clear();
    }
}
