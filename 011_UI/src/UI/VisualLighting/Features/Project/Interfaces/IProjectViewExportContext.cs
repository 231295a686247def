namespace UI.VisualLighting.Features.Project.Interfaces;

public interface IProjectViewExportContext
{
    /// <summary>The designer document of the export session (null until one is loaded).</summary>
    Turbolift.WarpClasses.WarpDesignerDocument DesignerDocument { get; }

    /// <summary>True once the guided export walkthrough was completed.</summary>
    bool IsGuidedExportWalkthroughComplete { get; }
}
