/*
 * Takes a snapshot of the daylighting configuration from an IDaylightingSettingsReader. The
 * internal constructor initializes the reader and copies every value once into a private field,
 * and the getters only return those copies. Because the constructor is internal, instances are
 * created inside this library, here by ProjectContainer, and later changes in the reader are not
 * seen.
 */
namespace VelsaZo.CalcPrimitives
{
    public class DaylightingSettings
    {
        /// <summary>
        /// The constructor overwrites all fourteen fields, so these initial values are never
        /// observed through the getters.
        /// </summary>
        private bool _DoDayLightingCalcs = false;
        private string _DaylightDataPath = string.Empty;
        private string _ProjectLocation = string.Empty;
        private float _Longitude = 0f;
        private float _Latitude = 0f;
        private int _Month = 0;
        private int _Day = 0;
        private float _CivilTime = 0f;
        private string _DaylightSavingTime = string.Empty;
        private float _BuildingOrientation = 0f;
        private float _GroundRho = 0f;
        private int _CIESkyNumber = 0;
        private float _HorizontalSkyIlluminance = 0f;
        private float _DirectSolarIlluminance = 0f;


        internal DaylightingSettings(IDaylightingSettingsReader reader)
        {
            // Must run before any property read, since the reads below assume the reader has
            // loaded its data.
            reader.InitializeReader();
            _DoDayLightingCalcs = reader.DoDayLightingCalcs;
            // The string is stored as returned, so a null from the reader replaces the
            // empty-string default.
            _DaylightDataPath = reader.DaylightDataPath;
            _ProjectLocation = reader.ProjectLocation;
            _Longitude = reader.Longitude;
            _Latitude = reader.Latitude;
            // Month and Day are copied without range checks; any int the reader supplies is kept.
            _Month = reader.Month;
            _Day = reader.Day;
            _CivilTime = reader.CivilTime;
            _DaylightSavingTime = reader.DaylightSavingTime;
            _BuildingOrientation = reader.BuildingOrientation;
            _GroundRho = reader.GroundRho;
            _CIESkyNumber = reader.CIESkyNumber;
            _HorizontalSkyIlluminance = reader.HorizontalSkyIlluminance;
            _DirectSolarIlluminance = reader.DirectSolarIlluminance;   
        }

        /// <summary>
        /// Getters only; the class offers no way to change a value after construction.
        /// </summary>
        public bool DoDayLightingCalcs { get { return _DoDayLightingCalcs; } }
        public string DaylightDataPath { get { return _DaylightDataPath; } }
        public string ProjectLocation { get { return _ProjectLocation; } }
        public float Longitude { get { return _Longitude; } }
        public float Latitude { get { return _Latitude; } }
        public int Month { get { return _Month; } }
        public int Day { get { return _Day; } }
        public float CivilTime { get { return _CivilTime; } }
        public string DaylightSavingTime { get { return _DaylightSavingTime; } }
        public float BuildingOrientation { get { return _BuildingOrientation; } }
        public float GroundRho { get { return _GroundRho; } }
        public int CIESkyNumber { get { return _CIESkyNumber; } }
        public float HorizontalSkyIlluminance { get { return _HorizontalSkyIlluminance; } }
        public float DirectSolarIlluminance { get { return _DirectSolarIlluminance; } }

    }
}
