using System.Threading.Tasks;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Saves a guided page's staged choices (the guided flow's host supplies it).</summary>
public interface IGuidedPageSaveCoordinator
{
    Task SaveAsync();
}
