namespace UI.VisualLighting.Features.Export.Services;

public sealed class WorkingViewProvisioningService
{
    private static Nice3point.Revit.Toolkit.External.Handlers.AsyncEventHandler<WorkingViewProvisionResult> _handler;

    /// <summary>
    /// Makes (or finds) the plug-in's working copy of a 3D view: a duplicate named after the source view
    /// with " (Visual Lighting)". <paramref name="existingWorkingViewId"/> names a working view to reuse
    /// (-1: none). The result fails when the source is not a non-template 3D view.
    /// </summary>
    public System.Threading.Tasks.Task<WorkingViewProvisionResult> ProvisionAsync(long sourceViewId, long existingWorkingViewId,
        Microsoft.Extensions.Logging.ILogger logger, bool activateOpenView = false)
    {
        _handler ??= new Nice3point.Revit.Toolkit.External.Handlers.AsyncEventHandler<WorkingViewProvisionResult>();
        return _handler.RaiseAsync(app =>
        {
            var document = app.ActiveUIDocument?.Document;
            if (document?.GetElement(new Autodesk.Revit.DB.ElementId(sourceViewId)) is not Autodesk.Revit.DB.View3D { IsTemplate: false } source)
                return new WorkingViewProvisionResult(false, sourceViewId);

            var working = existingWorkingViewId > 0
                ? document.GetElement(new Autodesk.Revit.DB.ElementId(existingWorkingViewId)) as Autodesk.Revit.DB.View3D
                : null;
            var name = source.Name + " (Visual Lighting)";
            working ??= System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Autodesk.Revit.DB.View3D>(document.Elements),
                v => !v.IsTemplate && v.Name == name);
            if (working == null)
            {
                using var transaction = new Autodesk.Revit.DB.Transaction(document, "Working view");
                transaction.Start();
                working = (Autodesk.Revit.DB.View3D)document.GetElement(source.Duplicate(Autodesk.Revit.DB.ViewDuplicateOption.Duplicate));
                working.Name = name;
                transaction.Commit();
            }

            if (activateOpenView)
                app.ActiveUIDocument.ActiveView = working;
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, "Working view {Id} provisioned for {Source}", working.Id.Value, sourceViewId);
            return new WorkingViewProvisionResult(true, working.Id.Value);
        });
    }
}

