/*
 * Meters converter: ShowValue multiplies stored feet by feetToMeters and ReadValue divides, so 10
 * ft shows as about 3.048 m. The constant is internal so the area converters can use it.
 */
namespace DomainData.Project.UnitConverters;

class MetersConverter : BaseConverter
{
    internal const double feetToMeters = 0.304803706;

    public MetersConverter() : base(Units.UnitKind.Length) { }

    public override string GetUnitAbbreviation()
    {
        return "m";
    }

    public override double ReadValue(double value)
    {
        return value / feetToMeters;
    }
    public override double ShowValue(double value)
    {
        return value * feetToMeters;
    }
}
