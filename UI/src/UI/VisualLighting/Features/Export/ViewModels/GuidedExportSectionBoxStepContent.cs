/*
 * Holds the text for the section box step. These are const, so their values are copied into each
 * assembly that uses them, and an edit shows there only after that assembly is rebuilt.
 */
namespace UI.VisualLighting.Features.Export.ViewModels
{
    public static class GuidedExportSectionBoxStepContent
    {
        public const string StepTitle = "Set Project Extents";
        public const string StepInstruction = "Use the Section Box to define the design area. Adjust it manually in Revit, or select an existing Scope Box to limit the design scope.";
        public const string CardTitle = "Define your design area";
        public const string SectionBoxTitle = "Drag Section Box handles in Revit";
        public const string ScopeBoxTitle = "Apply an existing Scope Box";
        public const string BoundaryTitle = "Visual® exports only what's inside";
    }
}
