using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// One sample point of a calculation grid. Field numbers are not in declaration order (3, 4, 5,
    /// 1, 2, 6); the numbers, not the order, decide the wire layout.
    /// </summary>
    [ProtoContract]
    public class WarpCalcPoint
    {
        /// <summary>
        /// Gets or sets a value indicating whether the entity is included.
        /// </summary>
        [ProtoMember(3)] public bool Included { get; set; }

        /// <summary>
        /// Gets or sets the normal vector associated with the warping transformation.
        /// </summary>
        [ProtoMember(4, IsRequired = false)] public WarpXYZ? Normal { get; set; }

        /// <summary>
        /// Gets or sets the numeric identifier associated with the entity.
        /// </summary>
        [ProtoMember(5, IsRequired=false)] public int? Id {  get; set; }

        /// <summary>
        /// Gets the location of the calculation point.
        /// </summary>
        [ProtoMember(1)] public WarpXYZ? Location { get; set; } = new();

        /// <summary>
        /// Stores calculation values keyed by the value name.
        /// </summary>
        [ProtoMember(2)] public Dictionary<string, float> Value = [];

        /// <summary>
        /// Gets or sets the XY location.
        /// </summary>
        [ProtoMember(6)] public WarpXY? LocationXY { get; set; } = new();

        /// <summary>
        /// Sets or updates the value associated with the specified name.
        /// </summary>
        /// <remarks>If the specified name already exists in the collection, its value is updated; otherwise,
        /// a new key-value pair is added.</remarks>
        /// <param name="name">The name of the value to set.</param>
        /// <param name="value">The value to associate with the specified name.</param>
        public void SetValue(string name, float value)
        {
            // The Value dictionary uses the default string comparer, so names are case-sensitive.
            // Assigning through the indexer alone would give the same result as this branch.
            if(Value.ContainsKey(name)) { Value[name] = value; }
            else { Value.Add(name, value); }
        }

        /// <summary>
        /// Retrieves the value associated with the specified key.
        /// </summary>
        public float GetValue(string name)
        {
            // A missing name returns -1.0f rather than throwing. Callers cannot tell a missing
            // value from a stored -1, so -1 acts as a "not calculated" marker.
            if (Value.ContainsKey(name)) { return Value[name]; }
            else { return -1.0f; }
        }
    }
}
