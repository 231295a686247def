/*
 * Applies a scene from the Visual Designer document to the active Revit view. Execute gives the
 * logger to the importer and exporter, finds the designer document, and asks the overridable
 * GetSceneId for a scene ID. It passes that ID to ApplySceneFilter, which imports the scene's
 * calculation grids, sets per-luminaire filters, resets the Revit luminaire filter and puts the
 * scene name in the ribbon drop-down. The ten ApplySceneNCommand subclasses differ only in the
 * index they read from SceneCommandHelper. An index must be registered before its command does
 * more than log a warning.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using static Nice3point.Revit.Toolkit.Context;
using Nice3point.Revit.Toolkit.External;
using System;
using System.Linq;
using Turbolift.WarpClasses;
using VelreBex.ExtensionMethods;

namespace VisualRevitAddin.Commands;

/// <summary>
/// Manual mode means Revit opens no transaction for the command, so any model change must run in a
/// transaction the code starts itself.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ApplySceneCommand : ExternalCommand
{
    /// <summary>
    /// When overridden in a derived class, returns the scene ID to apply.
    /// </summary>
    /// <returns>The scene GUID, or null if no scene should be applied.</returns>
    protected virtual Guid? GetSceneId()
    {
        // The base command has no scene, so running it directly always ends at the warning in
        // Execute.
        return null;
    }

    public override void Execute()
    {
        // The logger may be null, and every use below is null-conditional; it is handed to both
        // importer and exporter before either is called.
        var logger = Host.GetService<ILogger<ApplySceneCommand>>();
        VelreBex.Import.Importer.SetLogger(logger);
        VelreBex.Export.Exporter.SetLogger(logger);

        try
        {
            var designerDoc = VelreBex.Export.Exporter.GetVisualDesignerDocument(ActiveDocument);

            // Without a designer document there are no scene definitions to search, so the command
            // stops before asking for a scene ID.
            if (designerDoc == null)
            {
                logger?.LogWarning("No Visual Designer document found. Cannot apply scene filter.");
                return;
            }

            // This is the subclass hook: for ApplyScene3Command it is
            // SceneCommandHelper.GetSceneId(3), which stays null until index 3 is registered.
            Guid? sceneId = GetSceneId();
            if (sceneId.HasValue)
            {
                ApplySceneFilter(sceneId.Value, designerDoc, logger);
            }
            else
            {
                logger?.LogWarning("No scene ID available for this command.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged together with the view type and are not rethrown.
            logger?.LogError(ex, $"ApplySceneCommand Exception. View Type = {ActiveView?.ViewType}");
        }
    }

    /// <summary>
    /// Applies a scene filter by scene ID to the active view.
    /// </summary>
    /// <param name="sceneId">The scene ID to apply.</param>
    /// <param name="designerDoc">The designer document.</param>
    /// <param name="logger">Logger instance.</param>
    protected void ApplySceneFilter(Guid sceneId, WarpDesignerDocument designerDoc, ILogger? logger)
    {
        try
        {
            // If two definitions share an ID, FirstOrDefault applies only the first one; when
            // nothing matches it gives null and the warning below is logged.
            var scene = designerDoc.SceneDefinitions.FirstOrDefault(s => s.Id == sceneId);
            if (scene != null)
            {
                // Apply calculation grids for the selected scene
                VelreBex.Import.Importer.ViewImportCalcGrids(ActiveView, designerDoc, scene);

                var filters = VelreBex.Import.Importer.CreateLuminaireDefinitionsFilters(designerDoc);
                // The filters are rebuilt from the designer document on every call; the false
                // passed here and to ViewSetRevitFilter contrasts with the true that
                // RevitSceneCommand passes.
                VelreBex.Import.Importer.ViewSetIndividualFilter(ActiveView, filters, scene, designerDoc, false);

                // Reset the filter
                ParameterFilterElement revitFilter = VelreBex.Import.Importer.CreateRevitLuminaireFilter();
                VelreBex.Import.Importer.ViewSetRevitFilter(ActiveView, revitFilter, false);

                // The drop-down label changes only if every import step above returned without
                // throwing, so an exception leaves the previous label in place.
                RibbonManager.SceneDropDown.ItemText = scene.Name;
                logger?.LogInformation("Applied scene '" + scene.Name + "' filter to current view.");
            }
            else
            {
                logger?.LogWarning($"Scene definition not found for ID: {sceneId}");
            }
        }
        catch (Exception ex)
        {
            // A failure inside this method stops at this log entry and never reaches the catch in
            // Execute.
            logger?.LogError(ex, "Error applying scene filter.");
        }
    }
}

/// <summary>
/// Commands for applying scenes 1-10 (indices 0-9).
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ApplyScene0Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(0);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene1Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(1);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene2Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(2);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene3Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(3);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene4Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(4);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene5Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(5);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene6Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(6);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene7Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(7);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene8Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(8);
    }
}

[Transaction(TransactionMode.Manual)]
public class ApplyScene9Command : ApplySceneCommand
{
    protected override Guid? GetSceneId()
    {
        return SceneCommandHelper.GetSceneId(9);
    }
}
