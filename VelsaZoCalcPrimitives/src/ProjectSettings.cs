/*
 * Captures project-wide settings from an IProjectSettingsReader in the internal constructor. The
 * reader is initialized, each value is copied once into a private field, and read-only getters
 * return those copies. The extents are Vector3 structs, so later changes on the reader side do not
 * reach this object.
 */
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    public class ProjectSettings
    {
        private string _CalculationMode = string.Empty;
        private string _InputUnits = string.Empty;
        private string _ReleaseConfiguration = string.Empty;
        private Vector3 _MinExtents;
        private Vector3 _MaxExtents;
        private int _ProgramMode = 0;
        private int _RenderMode = 0;
        private string _ClientAppName = string.Empty;
        private string _ClientAppVersion = string.Empty;
 
        /// <summary>
        /// Paired with MaxAllowableEdgeLength; both are stored as given, and nothing here ties one
        /// to the other.
        /// </summary>
        private bool _GeometricDiscretizationNeeded = false;
        private float _MaxAllowableEdgeLength = 0f;

        internal ProjectSettings(IProjectSettingsReader reader)
        {
            // Must come before the reads below, which assume the reader has loaded its data.
            reader.InitializeReader();
            _CalculationMode = reader.CalculationMode;
            _InputUnits = reader.InputUnits;
            _ReleaseConfiguration = reader.ReleaseConfiguration;
            // Stored as given; nothing checks that MinExtents is at most MaxExtents on each axis.
            _MinExtents = reader.MinExtents;
            _MaxExtents = reader.MaxExtents;
            _ProgramMode = reader.ProgramMode;
            _RenderMode = reader.RenderMode;
            _ClientAppName = reader.ClientAppName;
            _ClientAppVersion = reader.ClientAppVersion;
            _GeometricDiscretizationNeeded = reader.GeometricDiscretizationNeeded;
            _MaxAllowableEdgeLength = reader.MaxAllowableEdgeLength;  
        }

        public string CalculationMode { get { return _CalculationMode; } }
        public string InputUnits { get { return _InputUnits; } }
        public string ReleaseConfiguration { get { return _ReleaseConfiguration; } }
        public Vector3 MinExtents { get { return _MinExtents; } }
        public Vector3 MaxExtents { get { return _MaxExtents; } }
        public int ProgramMode { get { return _ProgramMode; } }
        public int RenderMode { get { return _RenderMode; } }
        public string ClientAppName { get { return _ClientAppName; } }
        public string ClientAppVersion { get { return _ClientAppVersion; } }
        public bool GeometricDiscretizationNeeded { get { return _GeometricDiscretizationNeeded; } }
        public float MaxAllowableEdgeLength { get { return _MaxAllowableEdgeLength; } }
    }
}
