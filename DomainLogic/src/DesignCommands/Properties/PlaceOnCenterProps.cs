namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Placement sheet for a luminaire centred in a room.
/// </summary>
public class PlaceOnCenterProps : PlaceLuminaireProps
{
    public PlaceOnCenterProps(string name) : base(name) { }
}
