/*
 * Chooses the editing wrapper for an entity. Arrangements are matched on their LayoutName, and
 * product inserts on their placeholder flag at the moment of the call. User regions and calc grids
 * each have one wrapper. Any other object is returned as it is.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using UIToolbars.PropertyPanels.EntityWrappers;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    internal static class WrapperFactory
    {
        /// <summary>
        /// Arms are tried in order. LayoutName must match one of the listed strings exactly. An
        /// arrangement with an unlisted non-empty name falls through to the last arm and is
        /// returned unwrapped. A null entity also matches the last arm and returns null.
        /// </summary>
        internal static object TryGetWrapper(object entity) => entity switch
        {
            Arrangement { LayoutName: "By Quantity" } a => new ArrangmentRectangularByQuantity(a),
            Arrangement { LayoutName: "By Spacing" } a => new ArrangementRectangularBySpacing(a),
            Arrangement { LayoutName: "Path By Spacing" } a => new ArrangementPathBySpacing(a),
            Arrangement { LayoutName: "Path By Quantity" } a => new ArrangementPathByQuantity(a),
            Arrangement { LayoutName: "Arc By Spacing" } a => new ArrangementArcBySpacing(a),
            Arrangement { LayoutName: "Arc By Quantity" } a => new ArrangementArcByQuantity(a),
            Arrangement { LayoutName: "Circle By Quantity" } a => new ArrangementCircleByQuantity(a),
            Arrangement { LayoutName: "Lumen Method" } a => new ArrangementLumenMethod(a),
            Arrangement { LayoutName: "Fallback" } a => new ArrangementFallback(a),
            Arrangement{ LayoutName: null or ""} a => new ArrangementFallback(a),
            UserRegion ur => new RoomWrapper(ur),
            ProductInsert insert => insert.IsRevitPlaceholder ? new RevitPlaceholderWrapper(insert) : new LuminaireWrapper(insert),
            CalcGrid grid => new CalcGridWrapper(grid),
            _ => entity
        };
    }

}
