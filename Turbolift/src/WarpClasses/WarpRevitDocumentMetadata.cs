using System;
using System.Collections.Generic;
using ProtoBuf;


namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Provides main functionality of Warp's basic format, see detailed description.
    /// Contains the Revit study name (titled 'ProjectName', and a reference coordinate system relative to the model's origin coordinate system.
    /// Local Warp units can be different than global Revit units and respective local units should be specified.
    /// Main coordinates are not always at the origin, but can also be specified relative in an offset coordinate system (e.g. site controlpoints).
    /// etc. ...
    /// </summary>
    [ProtoContract]
    public class WarpRevitDocumentMetadata
    {
        /// <summary>
        /// The version of the data to use when serializing and deserializing this WarpRevitDocument instance.
        /// </summary>
        public static string CurrentVersion = "3.1.0";

        #region Properties
        /// <summary>
        /// The title of the Revit document.
        /// </summary>
        [ProtoMember(1)]
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Relates the model's coordinate system to Warp's reference system.
        /// </summary>
        [ProtoMember(2)]
        public WarpTransform Transform { get; set; } = new WarpTransform();

        /// <summary>
        /// Defaults to the static CurrentVersion; because that field is mutable, changing it at
        /// runtime changes the version stamped on new metadata.
        /// </summary>
        [ProtoMember(3)]
        public string Version { get; set; } = CurrentVersion;

        /// <summary>
        /// The bounding box minimum extents of the processed Revit Model.
        /// </summary>
        [ProtoMember(4)]
        public WarpXYZ MinExtents { get; set; } = new WarpXYZ(double.MinValue, double.MinValue, double.MinValue);
        /// <summary>
        /// The bounding box maximum extents of the processed Revit Model.
        /// </summary>
        [ProtoMember(5)]
        public WarpXYZ MaxExtents { get; set; } = new WarpXYZ(double.MaxValue, double.MaxValue, double.MaxValue);

        /// <summary>
        /// A flag indicating whether the run mode selected in Turbolift.
        /// </summary>
        [Obsolete("CalcMode is deprecated and will be removed in future versions.")]
        [ProtoMember(6)]
        public WarpCalcMode CalcMode { get; set; } = WarpCalcMode.FULL;

        /// <summary>
        /// Units of the Warp data, which can differ from Revit's.
        /// </summary>
        [ProtoMember(7)]
        public WarpUnits Units { get; set; }

        /// <summary>
        /// Still serialized under field 8; keep the number reserved.
        /// </summary>
        [ProtoMember(8)]
        [Obsolete("DebugFlag is deprecated and will be removed in future versions.")]
        public WarpDebugFlag DebugFlag { get; set; }

        [ProtoMember(9)]
        public string PathName { get; set; } = string.Empty;

        [ProtoMember(10)]
        public List<WarpParameterData> DocumentParameters { get; set; } = new List<WarpParameterData>();
        #endregion

        /// <summary>
        /// Guid.Empty means not set.
        /// </summary>
        [ProtoMember(11)]
        public Guid DocumentCreationGuid { get; set; } = Guid.Empty;

    }


}
