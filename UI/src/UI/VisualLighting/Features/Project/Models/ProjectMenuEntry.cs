/*
 * Describes one menu entry: header, optional icon, command and parameter, and a separator flag;
 * only the checked state raises change notification, through the generated IsChecked property.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.Models
{
    public sealed partial class ProjectMenuEntry : ObservableObject
    {
        public string Header { get; set; } = "";
        public SymbolRegular? IconSymbol { get; set; }
        public ICommand? Command { get; set; }
        public object? CommandParameter { get; set; }
        public bool IsSeparator { get; set; }

        [ObservableProperty]
        private bool isChecked;
    }
}
