using ProtoBuf;

namespace Turbolift.WarpClasses
{

    /// <summary>
    /// Contains a copy of each Revit Document processed in the export
    /// along with a optional copy of the visual designer sidecar if one
    /// was with model The optional side car data is almost always attached
    /// to the Revit LinkDocument (alone or with its host in cases like
    /// the typical core building containing it. 
    /// </summary>
    [ProtoContract]
    public class WarpProject
    {
        /// <summary>
        /// Version has a private setter, so it holds this constant unless protobuf overwrites it
        /// with the value read from the stream.
        /// </summary>
        public const string CurrentVersion = "1.0.0";

        /// <summary>
        /// The version of warp when these documents were serialized.
        /// </summary>
        [ProtoMember(1)]
        public string Version { get; private set; } = CurrentVersion;

        /// <summary>
        /// The Revit Document with Warp Metadata attached if one was
        /// found either embedded in the REVIT or along with it. None
        /// of these values were entered manually by the user nor did
        /// the user ever directly interact with this REVIT Document
        /// in this instance of the Plug-In. This data should remain constant
        /// across runtime iterations.
        /// </summary>
        [ProtoMember(2)]
        public WarpRevitDocument? Revit { get; set; } = null;

        /// <summary>
        /// The Visual Designer Document with the sidecar data attached
        /// if one was found auxiliary to the Revit Document or in the 
        /// Revit Link Document depending on the workset it is associated 
        /// with or was found in combination of these methods. None
        /// of these datapoints were entered manually by the user nor did
        /// the user ever directly interact with this VISUAL Document
        /// in this instance of the Plug-In. This data should remain constant
        /// across runtime iterations.
        /// </summary>
        [ProtoMember(3)]
        public WarpDesignerDocument? Visual { get; set; } = null;
    }
}
