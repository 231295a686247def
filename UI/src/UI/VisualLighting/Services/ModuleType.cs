namespace UI.VisualLighting.Services;

/// <summary>The add-in's modules a document session can serve.</summary>
public enum ModuleType
{
    ViewComposer
}
