/*
 * Watts-per-square-foot converter that passes values through with the W/ft² label.
 */
namespace DomainData.Project.UnitConverters;

class WattsPerFeet : BaseConverter
{
    public WattsPerFeet() : base(Units.UnitKind.PowerDensity) { }

    public override string GetUnitAbbreviation()
    {
        return "W/ft²";
    }
}
