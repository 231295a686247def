namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// What a row of the visibility tree stands for: a model or annotation category of the document, or a
/// view filter listed as a structural ancestor of the categories it covers.
/// </summary>
public enum CategoryType
{
    Model,
    Annotation,
    Filter
}
