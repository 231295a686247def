/*
 * Describes one Revit room in the level tree: its ids, name and number, optional floor and ceiling
 * elevations and plan bounding box, plus an observable selection flag.
 */
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Project.Models
{
    public sealed partial class ComposerRoomNode : ObservableObject
    {
        public ElementId RoomId { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public ElementId LevelId { get; set; }
        public double? CeilingElevFt { get; set; }
        public double? FloorElevFt { get; set; }
        public double? BboxMinX { get; set; }
        public double? BboxMinY { get; set; }
        public double? BboxMaxX { get; set; }
        public double? BboxMaxY { get; set; }

        /// <summary>
        /// A non-blank Number prefixes the name, giving "101 - Office"; otherwise Name is shown
        /// alone.
        /// </summary>
        public string DisplayName => !string.IsNullOrWhiteSpace(Number)
            ? $"{Number} - {Name}"
            : Name;

        [ObservableProperty] private bool isSelected;
    }
}
