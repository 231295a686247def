using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>Section box helpers of a 3D view.</summary>
public static class View3DSectionBoxExtensions
{
    /// <summary>
    /// Resets the view's section box, in its own transaction: an active box is switched off and on again, which
    /// gives it the host's default extent around the model. A view without an active box is left as it is.
    /// </summary>
    public static void ResetSectionBox(this View3D view)
    {
        if (view?.Document == null || !view.IsSectionBoxActive)
            return;

        RevitTransaction.Run(view.Document, "Reset Section Box", () =>
        {
            view.IsSectionBoxActive = false;
            view.IsSectionBoxActive = true;
        });
    }
}
