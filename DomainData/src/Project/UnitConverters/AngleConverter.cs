/*
 * Angle converter that passes values through unchanged and labels them in degrees.
 */
namespace DomainData.Project.UnitConverters;

class AngleConverter : BaseConverter
{
    public AngleConverter() : base(Units.UnitKind.Angle) { }

    public override string GetUnitAbbreviation()
    {
        return "°";
    }
}
