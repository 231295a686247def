namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>A room row of the guided level filter menu.</summary>
    public sealed class ManageLightingComboRoomItem
    {
        public ManageLightingComboRoomItem(string roomId) => RoomId = roomId;

        public string RoomId { get; }

        public bool IsChecked { get; set; }
    }
}
