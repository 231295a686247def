/*
 * Switches the active view from Visual Designer scenes back to plain Revit luminaires. Execute
 * sets the logger, calls ApplyRevitSceneFilter and then labels the ribbon drop-down "Revit".
 * ApplyRevitSceneFilter catches its own exceptions, so the label is set even when that step fails.
 * The helper clears analysis results, hides every Visual luminaire filter in one transaction when
 * a designer document exists, and then applies the Revit luminaire filter with true.
 */
using Autodesk.Revit.Attributes;
using Microsoft.Extensions.Logging;
using System;
using Nice3point.Revit.Toolkit.External;
using static Nice3point.Revit.Toolkit.Context;
using Autodesk.Revit.DB;
using System.Linq;

namespace VisualRevitAddin.Commands;

[Transaction(TransactionMode.Manual)]
public class RevitSceneCommand : ExternalCommand
{
    public override void Execute()
    {
        var logger = Host.GetService<ILogger<RevitSceneCommand>>();
        VelreBex.Import.Importer.SetLogger(logger);
        VelreBex.Export.Exporter.SetLogger(logger);

        try
        {
            ApplyRevitSceneFilter(logger);
            RibbonManager.SceneDropDown.ItemText = "Revit";
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, $"SceneSelectorCommand Exception. View Type = {ActiveView?.ViewType}");
        }
    }

    private void ApplyRevitSceneFilter(ILogger? logger)
    {
        try
        {
            var designerDoc = VelreBex.Export.Exporter.GetVisualDesignerDocument(ActiveDocument);
            // Analysis results are cleared before the designer-document check, so this happens
            // even when the file has no designer document.
            VelreBex.Import.Importer.ClearAnalysisResults(ActiveView);

            // Hide Visual filters if designer doc exists
            if (designerDoc != null)
            {
                var luminaireFilters = VelreBex.Import.Importer.CreateLuminaireDefinitionsFilters(designerDoc);
                // All filters are added and hidden inside one transaction, which is committed once
                // after the loop even if some filters failed.
                using (Transaction trans = new Transaction(ActiveDocument, "Hide Visual Luminaires"))
                {
                    trans.Start();
                    foreach (var kvp in luminaireFilters)
                    {
                        var filter = kvp.Value;
                        // Null entries are skipped so they don't end the loop.
                        if (filter == null) continue;
                        try
                        {
                            // A filter that is already on the view is not added again; it is only
                            // set hidden.
                            if (!ActiveView.GetFilters().Contains(filter.Id))
                            {
                                ActiveView.AddFilter(filter.Id);
                            }
                            ActiveView.SetFilterVisibility(filter.Id, false);
                        }
                        catch (Exception ex)
                        {
                            // Each filter has its own try block, so a failing filter is logged and
                            // the rest are still hidden.
                            logger?.LogError(ex, $"Error hiding Visual luminaire filter: "+filter.Name);
                        }
                    }

                    trans.Commit();
                }
            }

            // Apply the Revit filter that shows family instances
            ParameterFilterElement revitFilter = VelreBex.Import.Importer.CreateRevitLuminaireFilter();
            // This true differs from the false that ApplySceneCommand passes when it resets the
            // same filter.
            VelreBex.Import.Importer.ViewSetRevitFilter(ActiveView, revitFilter, true);
            
            logger?.LogInformation("Applied Revit scene filter to current view.");
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Error applying Revit scene filter.");
        }
    }
}
