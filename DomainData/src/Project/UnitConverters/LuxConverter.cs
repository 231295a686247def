/*
 * Lux converter: ShowValue multiplies the stored value by 10.7639 and ReadValue divides by it, so
 * 10 fc shows as about 107.6 lx.
 */
namespace DomainData.Project.UnitConverters;

class LuxConverter : BaseConverter
{
    const double fcToLux = 10.7639;

    public LuxConverter() : base(Units.UnitKind.Illuminance) { }

    public override string GetUnitAbbreviation()
    {
        return "lx";
    }

    public override double ReadValue(double value)
    {
        return value / fcToLux;
    }
    public override double ShowValue(double value)
    {
        return value * fcToLux;
    }
}
