namespace UI.VisualLighting.Shell;

/// <summary>
/// A page's view model that the shell tells when its page becomes active and when it is left.
/// </summary>
public interface INavigationAwarePage
{
    void OnNavigatedTo();

    void OnNavigatedFrom();
}
