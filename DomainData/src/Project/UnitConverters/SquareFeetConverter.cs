/*
 * Square-foot area converter that passes values through with the ft² label.
 */
namespace DomainData.Project.UnitConverters;

class SquareFeetConverter : BaseConverter
{
    public SquareFeetConverter() : base(Units.UnitKind.Area) { }

    public override string GetUnitAbbreviation()
    {
        return "ft²";
    }
}
