using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Features.Import.Application;

namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>A results row made from an imported calculation grid's summary.</summary>
    public sealed partial class AnalysisResultItem
    {
        /// <summary>
        /// The row of <paramref name="summary" /> at <paramref name="index" />: matched when a room of the document
        /// bears the grid's name. Clicking the row selects it (again: clears it).
        /// </summary>
        public AnalysisResultItem(int index, CalcGridSummary summary, IReadOnlyDictionary<string, List<(long RoomId, string Name)>> roomsByName)
        {
            CalcGridGuid = summary.Guid;
            Name = summary.Name;
            SummaryText = summary.SummaryText;
            HasResults = summary.HasResults;
            HasMatch = summary.Name != null && roomsByName.ContainsKey(summary.Name);
            ClickCommand = new RelayCommand(() => IsSelected = !IsSelected);
            SessionKey = "legacy";
            SessionAppliedAtUtc = null;
            SessionOrder = index;
        }
    }
}
