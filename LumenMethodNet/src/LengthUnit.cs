/*
 * Length units for the engine; Feet, as the first member, is the default value.
 */
namespace LumenMethodNet;

public enum LengthUnit
{
    Feet,
    Meters
}
