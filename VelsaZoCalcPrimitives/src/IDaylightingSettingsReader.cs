/*
 * Supplies single-valued daylighting inputs. DaylightingSettings calls InitializeReader first,
 * then reads each property once, with no per-entity iteration.
 */
namespace VelsaZo.CalcPrimitives
{
    public interface IDaylightingSettingsReader
    {
        bool DoDayLightingCalcs { get; }
        string DaylightDataPath { get; }
        string ProjectLocation { get; }
        float Longitude { get; }
        float Latitude { get; }
        int Month { get; }
        int Day { get; }
        float CivilTime { get; }
        string DaylightSavingTime { get; }
        float BuildingOrientation { get; }
        float GroundRho { get; }
        int CIESkyNumber { get; }
        float HorizontalSkyIlluminance { get; }
        float DirectSolarIlluminance { get; }
        void InitializeReader();
    }
}
