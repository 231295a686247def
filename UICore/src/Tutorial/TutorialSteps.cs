namespace UICore.Tutorial;

/// <summary>Defines the guided-tutorial step list for the DesignerWindow.</summary>
public static class TutorialSteps
{
    /// <summary>The default 8-step guided tour for the DesignerWindow.</summary>
    public static IReadOnlyList<TutorialStep> DesignerTour { get; } = new List<TutorialStep>
    {
        new(
            anchorKey: null,
            title: "Welcome to Visual Lighting",
            description: "You're in a quick orientation tutorial that highlights the essentials. Feel free to skip it now — you can always revisit it later from the Help menu."),

        new(
            anchorKey: "ProjectExplorer",
            title: "Project Explorer",
            description: "Use the Project tab to browse and isolate your project's levels and rooms.",
            leftTabTarget: "ProjectExplorer"),

        new(
            anchorKey: "Luminaires",
            title: "Luminaires",
            description: "Use the Luminaires tab to add luminaire types and place luminaires into your design.",
            leftTabTarget: "Luminaires"),

        new(
            anchorKey: "CameraSettings",
            title: "Display",
            description: "The Display tab controls how the project is displayed. Adjust camera position and projection mode. Use Isolate and Adjust to modify the scope box.",
            calloutSide: TutorialCalloutSide.Left,
            rightTabTarget: "CameraSettings"),

        new(
            anchorKey: "Calculate",
            title: "Calculate",
            description: "Use the Calculate button to perform lighting calculations.",
            rightTabTarget: "CalcPanel",
            mainViewTarget: "DesignerView"),

        new(
            anchorKey: "ProductSchedule",
            title: "Schedule",
            description: "Use the schedule to edit luminaire information, assign photometry to Revit luminaires, and set light loss factors.",
            mainViewTarget: "ProductScheduleView"),

        new(
            anchorKey: "Revit",
            title: "Return to Revit",
            description: "Done designing? Return to Revit to update the project and save your work.",
            leftTabTarget: "ProjectExplorer",
            mainViewTarget: "DesignerView"),

        new(
            anchorKey: "Help",
            title: "Need Help?",
            description: "Check out the command reference and user guide for more in depth help.\r\n\r\nPlease send us your feedback so we can continue to improve Visual Lighting.\r\n\r\nThanks!"),
    };
}
