using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    /// <summary>
    /// Project-wide settings, available once InitializeReader has run.
    /// </summary>
    public interface IProjectSettingsReader
    {
        public string CalculationMode { get; }
        public string InputUnits { get; }
        public string ReleaseConfiguration { get; }
        /// <summary>
        /// MinExtents and MaxExtents give the corner points of the project's bounding box.
        /// </summary>
        public Vector3 MinExtents { get; }
        public Vector3 MaxExtents { get; }
        public int ProgramMode { get; }
        public int RenderMode { get; }
        public string ClientAppName { get; }
        public string ClientAppVersion { get; }

        /// <summary>
        /// A flag for loaders to identify whether or not to run discretization filters.
        /// </summary>
        public bool GeometricDiscretizationNeeded { get; }

        /// <summary>
        /// Max allowable edge length to be take into account during the discritization
        /// </summary>
        public float MaxAllowableEdgeLength { get; }

        public void InitializeReader();
    }
}
