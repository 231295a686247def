/*
 * Square-meter converter that uses feetToMeters squared, about 0.0929. For example, 100 ft² shows
 * as about 9.29 m², and ReadValue divides by the same factor to convert back.
 */
namespace DomainData.Project.UnitConverters;

class SquareMetersConverter : BaseConverter
{
    public SquareMetersConverter() : base(Units.UnitKind.Area) { }

    public override string GetUnitAbbreviation()
    {
        return "m²";
    }

    public override double ReadValue(double value)
    {
        return value / (MetersConverter.feetToMeters * MetersConverter.feetToMeters);
    }
    public override double ShowValue(double value)
    {
        return value * (MetersConverter.feetToMeters * MetersConverter.feetToMeters);
    }
}
