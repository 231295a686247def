/*
 * Represents a Revit level as a tree node that owns its room nodes and derives a tristate check
 * state from their selection. Setting CheckState pushes one value into every room, and
 * SettingCheckState reads true for the length of that loop. The view reads FilteredRooms. A null
 * backing list means all Rooms are shown. ApplyRoomFilter, ApplyRoomFilterAnalysis and
 * SetFilteredRooms each replace that list and raise FilteredRooms change.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.Models
{
    public sealed partial class ComposerLevelNode : ObservableObject
    {
        /// <summary>
        /// Null means no filter is active, and FilteredRooms then returns Rooms itself.
        /// </summary>
        private IReadOnlyList<ComposerRoomNode> _filteredRooms;
        private bool _isDirectlySelected;
        /// <summary>
        /// True only while the CheckState setter loops over rooms; it is reset in finally so that
        /// an exception from a room setter cannot leave it set.
        /// </summary>
        private bool _settingCheckState;

        public ElementId LevelId { get; set; }
        public string Name { get; set; }
        public double ProjectElevation { get; set; }
        public ObservableCollection<ComposerRoomNode> Rooms { get; } = new ObservableCollection<ComposerRoomNode>();

        [ObservableProperty] private bool isExpanded;

        /// <summary>
        /// Rooms visibili nel tab Progettazione: tutti, oppure solo quelle con risultati analisi
        /// (lo stesso criterio del tab Analisi).
        /// </summary>
        public IReadOnlyList<ComposerRoomNode> FilteredRooms => _filteredRooms ?? Rooms;

        /// <summary>
        /// Uses at most two decimals, so 10.5 gives "  (10.5 ft)" and 12 gives "  (12 ft)"; the
        /// leading spaces belong to the label.
        /// </summary>
        public string ElevationLabel => $"  ({ProjectElevation:0.##} ft)";

        public bool HasNoRooms => Rooms.Count == 0;

        /// <summary>
        /// Per i nodi con stanze: true = tutte le stanze sono selezionate, false = nessuna,
        /// null = mista (tristate). Impostare null equivale a false.
        /// Per i nodi senza stanze riflette la selezione diretta del livello.
        /// </summary>
        public bool? CheckState
        {
            get
            {
                // A level without rooms reports only its direct flag and is never null.
                if (Rooms.Count == 0)
                    return _isDirectlySelected;
                // With 3 rooms, 0 selected gives false, 3 gives true, and 1 or 2 give null.
                int total = Rooms.Count(r => r.IsSelected);
                if (total == 0) return false;
                if (total == Rooms.Count) return true;
                return null;
            }
            set
            {
                if (Rooms.Count == 0)
                {
                    _isDirectlySelected = value ?? false;
                    OnPropertyChanged(nameof(CheckState));
                    return;
                }
                // Null, the mixed state, collapses to false, so setting null deselects every room.
                bool target = value ?? false;
                _settingCheckState = true;
                try
                {
                    foreach (var r in Rooms)
                        r.IsSelected = target;
                }
                finally { _settingCheckState = false; }
                // Raised once after the loop, since the getter's result depends on all rooms
                // together.
                OnPropertyChanged(nameof(CheckState));
            }
        }

        internal void RaiseCheckStateChanged()
        {
            OnPropertyChanged(nameof(CheckState));
        }

        internal bool SettingCheckState => _settingCheckState;

        /// <summary>
        /// This is false for any level that has rooms, even if _isDirectlySelected was set before
        /// rooms were added.
        /// </summary>
        internal bool IsDirectlySelected => Rooms.Count == 0 && _isDirectlySelected;

        /// <summary>
        /// A blank search clears the filter; otherwise rooms are kept whose DisplayName contains
        /// the trimmed term, ignoring case, e.g. " 101 " keeps "101 - Office".
        /// </summary>
        internal void ApplyRoomFilter(string search)
        {
            if (string.IsNullOrWhiteSpace(search))
            {
                _filteredRooms = null;
            }
            else
            {
                string term = search.Trim();
                _filteredRooms = Rooms.Where(r =>
                    r.DisplayName.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            OnPropertyChanged(nameof(FilteredRooms));
        }

        internal void SetFilteredRooms(IReadOnlyList<ComposerRoomNode> rooms)
        {
            _filteredRooms = rooms;
            OnPropertyChanged(nameof(FilteredRooms));
        }

        /// <summary>
        /// A level matches by its own name or by any room's DisplayName, and a blank search matches
        /// every level; FilteredRooms is left unchanged.
        /// </summary>
        internal bool MatchesSearch(string search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return true;

            string term = search.Trim();
            return Name.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0
                || Rooms.Any(r => r.DisplayName.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Room ids are turned into numeric values through RevitIdHelper to look them up in the
        /// set; rooms with no id never count.
        /// </summary>
        internal bool HasAnalysisResults(HashSet<long> roomsWithResults)
        {
            return Rooms.Any(r => r.RoomId != null
                && roomsWithResults.Contains(RevitIdHelper.GetRevitIdValue(r.RoomId)));
        }

        /// <summary>
        /// Come <see cref="ApplyRoomFilter"/> ma la lista mostrata include solo stanze già analizzate.
        /// </summary>
        internal void ApplyRoomFilterAnalysis(string search, HashSet<long> roomsWithResults)
        {
            // Unlike ApplyRoomFilter, a blank or null search still filters here: only analysed
            // rooms remain, and the list is never reset to null.
            string term = search?.Trim();
            _filteredRooms = Rooms.Where(r =>
                    r.RoomId != null
                    && roomsWithResults.Contains(RevitIdHelper.GetRevitIdValue(r.RoomId)))
                !.Where(r => string.IsNullOrWhiteSpace(term)
                             || r.DisplayName.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            OnPropertyChanged(nameof(FilteredRooms));
        }

    }
}
