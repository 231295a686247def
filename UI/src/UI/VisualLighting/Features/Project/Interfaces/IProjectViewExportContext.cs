namespace UI.VisualLighting.Features.Project.Interfaces;

/// <summary>The export page as the project page's views see it (ExportViewModel implements it).</summary>
public interface IProjectViewExportContext
{
    /// <summary>The designer document of the export session (null until one is loaded).</summary>
    Turbolift.WarpClasses.WarpDesignerDocument DesignerDocument { get; }

    /// <summary>True once the guided export walkthrough was completed.</summary>
    bool IsGuidedExportWalkthroughComplete { get; }
}
