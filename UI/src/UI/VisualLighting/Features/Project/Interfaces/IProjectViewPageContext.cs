using System.Threading.Tasks;
using System.Windows.Input;

namespace UI.VisualLighting.Features.Project.Interfaces;

/// <summary>What the Project page needs of the Views section's view model.</summary>
public interface IProjectViewPageContext
{
    /// <summary>The export facts the views section reads (designer document, guided walkthrough).</summary>
    IProjectViewExportContext Export { get; }

    /// <summary>Creates a new 3D view (the Views footer button).</summary>
    ICommand CreateViewCommand { get; }

    /// <summary>Reads the document's views for the section.</summary>
    Task LoadAsync();
}
