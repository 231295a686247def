namespace UI.VisualLighting.Services.Interfaces;

/// <summary>A page that settles its pending work (open popups, unsaved edits) before the shell navigates away from it.</summary>
public interface IPreparesForNavigationAway
{
    void PrepareForNavigationAway();
}
