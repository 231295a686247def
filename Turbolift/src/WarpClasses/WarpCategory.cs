using ProtoBuf;
using System;


namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Category record. MaterialId defaults to -1, which stands for no material assigned. Each new
    /// instance gets a fresh Guid, and deserialization overwrites it when field 4 is present.
    /// </summary>
    [ProtoContract]
    public class WarpCategory
    {        
        /// <summary>
        /// Gets or sets the unique identifier for the Revit element.
        /// </summary>
        /// <remarks>This property represents the Revit ID associated with the element. It is marked with
        /// the ProtoMember attribute, which may indicate usage in serialization scenarios.</remarks>
        [ProtoMember(1)] public long RevitId { get; set; }

        /// <summary>
        /// Gets or sets the name associated with the current object.
        /// </summary>
        [ProtoMember(2)] public string Name { get; set; } = "";

        /// <summary>
        /// Gets or sets the material identifier used to specify the material for this resource.
        /// </summary>
        /// <remarks>This identifier refers to a predefined material within the model.</remarks>
        [ProtoMember(3)] public long MaterialId { get; set; } = -1;

        /// <summary>
        /// Gets or sets the unique identifier associated with the category.
        /// </summary>
        /// <remarks>This property is marked with ProtoMember attribute, indicating its usage in serialization scenarios.</remarks>
        [ProtoMember(4)] public Guid Guid { get; set; } = Guid.NewGuid();
    }
}
