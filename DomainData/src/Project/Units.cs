/*
 * Holds a static table from unit kind to converter. The static constructor fills it for imperial
 * units, SetUnits rebuilds it, and SetLengthUnit and SetIlluminanceUnit later swap single entries.
 * Callers convert stored values to display units with ShowValue, convert back with ReadValue, and
 * fetch labels by kind or by one of the label strings. A kind with no entry, such as Volume or
 * Percent, falls back to a pass-through converter with an empty label. Because the table is
 * static, every switch applies to all callers at once.
 */
using DomainData.Project.UnitConverters;

namespace DomainData.Project;

public static class Units
{
    /// <summary>
    /// None, Distance and ILLUMINANCE share their values with Unkown, Length and Illuminance, so
    /// each pair is the same dictionary key and the same switch case, not separate kinds.
    /// </summary>
    public enum UnitKind
    {
        Unkown,
        Length,
        Angle,
        Illuminance,
        Area,
        Volume,
        PowerDensity,
        Percent,
        Meters,
        SquareFoot,
        Inch,
        FractionalInch,
        Xy,
        // Names other parts use.
        None = Unkown,
        Distance = Length,
        ILLUMINANCE = Illuminance,
    }

    /// <summary>
    /// Enum for illuminance measurement units used in lighting calculations
    /// </summary>
    public enum IlluminanceUnit
    {
        /// <summary>
        /// Foot-candles - imperial unit
        /// </summary>
        Fc,

        /// <summary>
        /// Lux - SI unit (metric)
        /// </summary>
        Lux,
        /// <summary>The same as Lux.</summary>
        Lx = Lux
    }

    public enum LengthUnit
    {
        /// <summary>
        /// Feet - imperial unit
        /// </summary>
        Feet,

        /// <summary>
        /// Meters - SI unit (metric)
        /// </summary>
        Meters,
        /// <summary>The same as Meters.</summary>
        Meter = Meters,
        /// <summary>The same as Feet.</summary>
        Imperial = Feet
    }


    public const string UnitLength = "Length";
    public const string UnitArea = "Area";
    public const string UnitAngle = "Degree";
    public const string UnitIlluminance = "Illuminance";
    public const string UnitPowerDensity = "PowerDensity";
    static Dictionary<UnitKind, IUnitConverter> _unit;

    static IUnitConverter defaultConverter;

    static Units()
    {
        _unit = [];
        defaultConverter = new BaseConverter(UnitKind.Unkown);
        SetUnits(true);
    }

    /// <summary>
    /// Clear must run first because the later Add calls throw on a key that is already present. It
    /// also discards any earlier SetLengthUnit or SetIlluminanceUnit choice.
    /// </summary>
    public static void SetUnits(bool isImperial)
    {
        _unit.Clear();
        if (isImperial)
        {
            SetLengthUnit(LengthUnit.Feet);
            _unit.Add(UnitKind.Illuminance, new FcConverter());
            _unit.Add(UnitKind.Angle, new AngleConverter());
            _unit.Add(UnitKind.Unkown, new BaseConverter(UnitKind.Unkown));

        }
        else
        {
            SetLengthUnit(LengthUnit.Meters);
            _unit.Add(UnitKind.Illuminance, new LuxConverter());
            _unit.Add(UnitKind.Angle, new AngleConverter());
            _unit.Add(UnitKind.Unkown, new BaseConverter(UnitKind.Unkown));
        }
    }

    /// <summary>
    /// Length, Area and PowerDensity switch together so that area and density match the length
    /// system. Indexer assignment replaces existing entries instead of throwing.
    /// </summary>
    public static void SetLengthUnit(LengthUnit unit)
    {
        if (unit == LengthUnit.Feet)
        {
            _unit[UnitKind.Length] = new FeetConverter();
            _unit[UnitKind.Area] = new SquareFeetConverter();
            _unit[UnitKind.PowerDensity] = new WattsPerFeet();

        }
        else
        {
            _unit[UnitKind.Length] = new MetersConverter();
            _unit[UnitKind.Area] = new SquareMetersConverter();
            _unit[UnitKind.PowerDensity] = new WattsPerMeter();
        }
    }

    public static void SetIlluminanceUnit(IlluminanceUnit unit)
    {
        // Any value other than Fc, including Lux and its alias Lx, selects lux.
        if (unit == IlluminanceUnit.Fc)
        {
            _unit[UnitKind.Illuminance] = new FcConverter();
        }
        else
        {
            _unit[UnitKind.Illuminance] = new LuxConverter();
        }
    }

    /// <summary>
    /// Matches the label constants exactly and case-sensitively; any other text maps to Unkown.
    /// </summary>
    public static UnitKind GetUnitEnum(string unitLabel)
    {
        return unitLabel switch
        {
            UnitLength => UnitKind.Length,
            UnitAngle => UnitKind.Angle,
            UnitIlluminance => UnitKind.Illuminance,
            UnitPowerDensity => UnitKind.PowerDensity,
            UnitArea => UnitKind.Area,
            _ => UnitKind.Unkown,
        };
    }

    public static string GetUnitAbbreviation(string unitKind)
    {
        var kind = GetUnitEnum(unitKind);
        return _unit.ContainsKey(kind) ? _unit[kind].GetUnitAbbreviation() : defaultConverter.GetUnitAbbreviation();
    }

    public static string GetUnitAbbreviation(UnitKind kind)
    {
        return _unit.ContainsKey(kind) ? _unit[kind].GetUnitAbbreviation() : defaultConverter.GetUnitAbbreviation();
    }

    /// <summary>
    /// With meters selected, ShowValue(10, Length) returns about 3.048; with feet selected it
    /// returns 10.
    /// </summary>
    public static double ShowValue(double value, UnitKind kind)
    {
        return _unit.ContainsKey(kind)? _unit[kind].ShowValue(value): defaultConverter.ShowValue(value);
    }

    public static double ReadValue(double value, UnitKind kind)
    {
        return _unit.ContainsKey(kind) ? _unit[kind].ReadValue(value) : defaultConverter.ReadValue(value);
    }
}
