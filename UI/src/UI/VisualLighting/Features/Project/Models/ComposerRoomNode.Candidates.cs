using System;
using System.Collections.Generic;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.Models
{
    public sealed partial class ComposerRoomNode
    {
        /// <summary>Slab elevations (feet) found under the room that can serve as its floor.</summary>
        public IReadOnlyList<double> FloorCandidateElevs { get; set; } = Array.Empty<double>();

        /// <summary>Slab elevations (feet) found above the room that can serve as its ceiling.</summary>
        public IReadOnlyList<double> CeilingCandidateElevs { get; set; } = Array.Empty<double>();

        /// <summary>True once the candidates were looked up (an empty result counts as loaded).</summary>
        public bool CandidatesLoaded { get; set; }

        /// <summary>The room's element id value, -1 when it has none.</summary>
        public long RevitIdValue => RoomId != null ? RevitIdHelper.GetRevitIdValue(RoomId) : -1L;

        /// <summary>Takes cached floor and ceiling candidates and marks them loaded.</summary>
        public void ApplyCandidates((IReadOnlyList<double> Floors, IReadOnlyList<double> Ceilings) candidates)
        {
            FloorCandidateElevs = candidates.Floors ?? Array.Empty<double>();
            CeilingCandidateElevs = candidates.Ceilings ?? Array.Empty<double>();
            CandidatesLoaded = true;
        }
    }
}
