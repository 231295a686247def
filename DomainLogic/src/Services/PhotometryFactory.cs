/*
 * Builds GenericPhotoData in meters with a fixed 0.1 minimum dimension, either empty or from
 * supplied bytes.
 */
using CYRINO.Photom;
namespace DomainLogic.Services;

public static class PhotometryFactory
{
    public const float MinimumDimension = 0.100f;

    public static GenericPhotoData CreateGenericPhotoData()
    {
        return new GenericPhotoData(Units.Meters, MinimumDimension);
    }

    public static GenericPhotoData CreateGenericPhotoData(byte[] data)
    {
        return new GenericPhotoData(data, Units.Meters, MinimumDimension);
    }

}
