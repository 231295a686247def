using DomainData.Arrangement;
using DomainLogic.LumenMethod;

namespace DomainLogic.Services
{
    /// <summary>
    /// Factory for creating arrangement strategy instances based on kind or type name.
    /// </summary>
    public static class ArrangementStrategyFactory
    {
        /// <summary>
        /// Maps a <see cref="LayoutKind"/> to its corresponding strategy implementation.
        /// </summary>
        /// <param name="kind">The <see cref="LayoutKind"/> indicating the intended arrangement layout.</param>
        /// <returns>An instance of <see cref="IArrangementStrategy"/> used to execute the arrangement.</returns>
        public static IArrangementStrategy SetStrategy(LayoutKind kind)
        {
            // Any kind not listed, RectangularByQuantity included, falls back to
            // RectangularByQuantity, so this never returns null.
            return kind switch
            {
                LayoutKind.RectangularBySpacing => new DomainData.Arrangement.Strategies.RectangularBySpacing(),
                LayoutKind.PathBySpacing => new DomainData.Arrangement.Strategies.PathBySpacing(),
                LayoutKind.PathByQuantity => new DomainData.Arrangement.Strategies.PathByQuantity(),
                LayoutKind.ArcBySpacing => new DomainData.Arrangement.Strategies.ArcBySpacing(),
                LayoutKind.ArcByQuantity => new DomainData.Arrangement.Strategies.ArcByQuantity(),
                LayoutKind.CircleByQuantity => new DomainData.Arrangement.Strategies.CircleByQuantity(),
                _ => new DomainData.Arrangement.Strategies.RectangularByQuantity(),
            };
        }

        /// <summary>
        /// Creates an arrangement strategy instance based on the specified type name.
        /// </summary>
        /// <param name="typeName">
        /// The name of the strategy class to instantiate. Supported values include:
        /// <list type="bullet">
        ///   <item><description>"PathBySpacing"</description></item>
        ///   <item><description>"PathByQuantity"</description></item>
        ///   <item><description>"ArcBySpacing"</description></item>
        ///   <item><description>"ArcByQuantity"</description></item>
        ///   <item><description>"SmartLayoutEngine"</description></item>
        /// </list>
        /// </param>
        /// <returns>
        /// An instance of an <see cref="IArrangementStrategy"/> corresponding to the given type name,
        /// or <c>null</c> if the name does not match a known strategy.
        /// </returns>
        public static IArrangementStrategy? CreateFromTypeName(string typeName)
        {
            // Names must match exactly, since the comparison is case-sensitive; an unknown name
            // yields null and no default strategy. Names not in the documented list, such as the
            // rectangular and circle kinds, are accepted too.
            return typeName switch
            {
                "RectangularByQuantity" => new DomainData.Arrangement.Strategies.RectangularByQuantity(),
                "RectangularBySpacing" => new DomainData.Arrangement.Strategies.RectangularBySpacing(),
                "SmartLayoutEngine" => new SmartLayoutEngine(),
                "PathBySpacing" => new DomainData.Arrangement.Strategies.PathBySpacing(),
                "PathByQuantity" => new DomainData.Arrangement.Strategies.PathByQuantity(),
                "ArcBySpacing" => new DomainData.Arrangement.Strategies.ArcBySpacing(),
                "ArcByQuantity" => new DomainData.Arrangement.Strategies.ArcByQuantity(),
                "CircleByQuantity" => new DomainData.Arrangement.Strategies.CircleByQuantity(),
                _ => null
            };
        }
    }

  
}
