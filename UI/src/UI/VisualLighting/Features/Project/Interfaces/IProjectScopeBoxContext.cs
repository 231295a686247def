/*
 * Backs the scope box picker: its options and selection, combo visibility and enabled state,
 * loading flag, status message, and an info bar with its severity. The options sit in an
 * ObservableCollection, so a bound list follows items being added or removed, and
 * LoadScopeBoxOptionsAsync returns a task for the caller to await.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using UI.VisualLighting.Common.Items;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.Interfaces
{
    public interface IProjectScopeBoxContext : INotifyPropertyChanged
    {
        ObservableCollection<ScopeBoxOption> ScopeBoxOptions { get; }

        ScopeBoxOption SelectedScopeBox { get; set; }

        bool IsScopeBoxComboVisible { get; }

        bool IsScopeBoxComboEnabled { get; }

        bool IsScopeBoxLoading { get; }

        string ScopeBoxStatusMessage { get; }

        bool ShowScopeBoxInfoBar { get; }

        InfoBarSeverity ScopeBoxInfoBarSeverity { get; }

        Task LoadScopeBoxOptionsAsync();
    }
}
