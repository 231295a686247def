using System.Collections.Generic;

namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>A level row of the guided level filter menu with its room rows.</summary>
    public sealed class ManageLightingComboLevelItem
    {
        public ManageLightingComboLevelItem(string levelId, IReadOnlyList<ManageLightingComboRoomItem> rooms)
        {
            LevelId = levelId;
            Rooms = rooms;
        }

        public string LevelId { get; }

        public IReadOnlyList<ManageLightingComboRoomItem> Rooms { get; }

        /// <summary>Checks or clears every room of the level.</summary>
        public void SetRoomsCheckedFromFilter(bool isChecked)
        {
            foreach (var room in Rooms)
                room.IsChecked = isChecked;
        }
    }
}
