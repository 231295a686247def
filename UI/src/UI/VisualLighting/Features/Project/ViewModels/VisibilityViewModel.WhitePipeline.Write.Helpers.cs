using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region Scope-Filtered Write & Reapply Helpers

    #endregion
}
