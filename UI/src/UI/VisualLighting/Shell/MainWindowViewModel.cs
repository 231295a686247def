using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Shell
{
    /// <summary>
    /// ViewModel for the single-window shell (sidebar Navigation).
    /// Inherits ObservableObject for [ObservableProperty] source generation and INPC.
    /// </summary>
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        // The members this file shared with MainWindowViewModel.Navigation.cs are built from there.

        /// <summary>
        /// Only AccentTextBrush is raised, because it is the only accent brush that depends on the
        /// theme.
        /// </summary>
        private void OnApplicationThemeChanged(Wpf.Ui.Appearance.ApplicationTheme theme, System.Windows.Media.Color accent) => OnPropertyChanged(nameof(AccentTextBrush));

    }
}
