using Autodesk.Revit.DB;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>A module of the add-in over an open document: the view composer works on the host document itself.</summary>
public sealed class ModuleAppService
{
    public ModuleAppService(ModuleType module, Document doc)
    {
        ViewComposer = module == ModuleType.ViewComposer ? new ViewComposerModule(doc) : null;
    }

    public ViewComposerModule? ViewComposer { get; }

    public sealed class ViewComposerModule
    {
        public ViewComposerModule(Document revit) => Revit = revit;

        public Document Revit { get; }
    }
}

/// <summary>Makes a module service for a session's document.</summary>
public static class ModuleAppServiceExtensions
{
    /// <summary>The module over <paramref name="doc"/>; null without a document.</summary>
    public static ModuleAppService? TryCreateModuleAppService(this IDocumentSessionService session, ModuleType module, Document? doc) =>
        doc is null ? null : new ModuleAppService(module, doc);
}
