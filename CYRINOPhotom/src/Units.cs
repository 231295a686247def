/*
 * Length units for photometric data; IES units codes 1 and 2 map to Feet and Meters.
 */
using System.Numerics;

namespace CYRINO.Photom
{
    public enum Units
    {
        Feet = 1,
        Meters = 2,
        Centimeters = 3,
        Millimeters = 4
    }
}
