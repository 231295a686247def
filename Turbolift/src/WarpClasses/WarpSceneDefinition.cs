/*
 * Defines a named lighting scene as a protobuf contract, holding per-definition luminaire settings
 * keyed by Guid plus a list of included calc-area Guids. InScene checks an id against both.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpSceneDefinition
    {
        [ProtoMember(1)]
        public Guid Id { get; set; }

        [ProtoMember(2)]
        public string Name { get; set; } = string.Empty;

        [ProtoMember(3)]
        public bool IsDefault { get; set; }

        // Luminaire Definitions -> LDT -> Scene Multiplier
        [ProtoMember(4)]
        public Dictionary<Guid, WarpSceneLuminaireParameters> IncludedLuminaireDefinitionSettings { get; set; } = new Dictionary<Guid, WarpSceneLuminaireParameters>();

        // Calc Areas
        [ProtoMember(5)]
        public List<Guid> IncludedCalcAreas { get; set; } = new List<Guid>();

        [ProtoMember(6)]
        public PointValueTypes DisplayValues { get; set; } = PointValueTypes.TotalIlluminance;

        /// <summary>
        /// No initializer, so a new scene holds the enum's zero value.
        /// </summary>
        [ProtoMember(7)]
        public WarpCalcType CalcType { get; set; }
        
        /// <summary>
        /// Checks the dictionary keys first, then scans the list linearly; a match in either
        /// returns true, otherwise false.
        /// </summary>
        public bool InScene(Guid id )
        {
            if (IncludedLuminaireDefinitionSettings.ContainsKey(id))
                return true;

            if (IncludedCalcAreas.Contains(id))
                return true;

            return false;
        }
    }
}
