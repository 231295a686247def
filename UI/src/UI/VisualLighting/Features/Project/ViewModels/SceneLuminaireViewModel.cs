using System.Collections.ObjectModel;
using System.Linq;
using UI.VisualLighting.Features.Project.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The Project page's Scenes section: the designer document's luminaire definitions with the number of their
/// instances, read from the export session's document when the section is shown.
/// </summary>
public sealed class SceneLuminaireViewModel : IProjectSceneLuminaireContext
{
    private readonly IProjectViewExportContext _export;

    public SceneLuminaireViewModel(IProjectViewExportContext export) => _export = export;

    /// <summary>One row a luminaire definition: its name and instance count.</summary>
    public ObservableCollection<(string Name, int Count)> Luminaires { get; } = new();

    public void Load()
    {
        Luminaires.Clear();
        if (_export.DesignerDocument is not { } document)
            return;
        foreach (var definition in document.LuminaireDefinitions)
            Luminaires.Add((definition.Label, document.LuminaireInstances.Count(i => i.LuminaireDefinitionGuid == definition.Guid)));
    }
}
