using System.Collections.Generic;

namespace UI.VisualLighting.Features.Project.Models
{
    public sealed partial class ComposerLevelNode
    {
        /// <summary>The level's name (the analysis display labels its bounds with it).</summary>
        public string LevelName => Name;

        /// <summary>
        /// The level picked on its own (a level without rooms). Clearing it clears the check box.
        /// </summary>
        public bool IsSelected
        {
            get => _isDirectlySelected;
            set
            {
                if (_isDirectlySelected == value)
                    return;
                _isDirectlySelected = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CheckState));
            }
        }

        /// <summary>Extent of the level's analysis area (its cube) in model coordinates (feet).</summary>
        public double BoundsMinX { get; set; }
        public double BoundsMinY { get; set; }
        public double BoundsMinZ { get; set; }
        public double BoundsMaxX { get; set; }
        public double BoundsMaxY { get; set; }
        public double BoundsMaxZ { get; set; }

        /// <summary>The level's own bounding box (feet), which a reset puts the cube back to.</summary>
        public double BboxMinX { get; set; }
        public double BboxMinY { get; set; }
        public double BboxMinZ { get; set; }
        public double BboxMaxX { get; set; }
        public double BboxMaxY { get; set; }
        public double BboxMaxZ { get; set; }

        /// <summary>Element id values of the level's rooms hidden from the analysis zone (such a level keeps its cube on reset).</summary>
        public HashSet<long> HideZoneRoomIds { get; } = new();

        /// <summary>Sets the analysis cube to the given extent.</summary>
        public void OverrideCubeBoundsXYZ(double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
        {
            BoundsMinX = minX;
            BoundsMaxX = maxX;
            BoundsMinY = minY;
            BoundsMaxY = maxY;
            BoundsMinZ = minZ;
            BoundsMaxZ = maxZ;
        }
    }
}
