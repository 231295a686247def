using System;
using CommunityToolkit.Mvvm.Input;

namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>
    /// The values a calculation-grid row shows, set once by the constructor.
    /// </summary>
    public sealed partial class AnalysisResultItem
    {
        public Guid CalcGridGuid { get; }
        public string Name { get; }
        public string SummaryText { get; }
        public bool HasResults { get; }
        public bool HasMatch { get; }
        public IRelayCommand ClickCommand { get; }
        public string SessionKey { get; }
        public DateTime? SessionAppliedAtUtc { get; }
        public int SessionOrder { get; }
    }
}
