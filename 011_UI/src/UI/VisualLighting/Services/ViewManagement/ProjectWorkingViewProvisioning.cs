using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// The project page's working 3D view: a duplicate of the source 3D view named with the working-view prefix and
/// the source's name, found again when it exists. Runs on the host thread through the event pump.
/// </summary>
public sealed class ProjectWorkingViewProvisioning
{
    private readonly RevitEventPump _revit;

    public ProjectWorkingViewProvisioning(RevitEventPump revit) => _revit = revit;

    /// <summary>Makes (or finds) the working copy of <paramref name="sourceViewId"/>; <paramref name="existingWorkingViewId"/>
    /// names one to reuse (-1: none). Fails when the source is not a non-template 3D view.</summary>
    public Task<WorkingViewProvisioningResult> ProvisionAsync(long sourceViewId, long existingWorkingViewId, ILogger logger, bool activateOpenView = false) =>
        _revit.RunAsync(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var document = uiDoc?.Document;
            if (document?.GetElement(RevitIdHelper.FromLong(sourceViewId)) is not View3D { IsTemplate: false } source)
                return new WorkingViewProvisioningResult(false, sourceViewId);

            var working = existingWorkingViewId > 0 ? document.GetElement(RevitIdHelper.FromLong(existingWorkingViewId)) as View3D : null;
            var name = VisualLightingViewHelper.WorkingViewNamePrefix + source.Name;
            working ??= new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == name);
            if (working is null)
            {
                using var transaction = new Transaction(document, "Working view");
                transaction.Start();
                working = (View3D)document.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate));
                working.Name = name;
                transaction.Commit();
            }

            if (activateOpenView)
                uiDoc!.ActiveView = working;
            logger?.LogDebug("[ViewMgmt] Working view {Id} provisioned for {Source}", working.Id.Value, sourceViewId);
            return new WorkingViewProvisioningResult(true, working.Id.Value);
        });
}
