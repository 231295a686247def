/*
 * Gathers six section readers for one project, each exposed as a get-only property.
 */
namespace VelsaZo.CalcPrimitives
{
    public interface IProjectReader
    {
        public IProjectSettingsReader Settings { get; }

        public ISurfacesReader Surfaces { get; }

        public ILuminaireDefinitionsReader LuminaireDefinitions { get; }

        /// <summary>
        /// Typed as the locations reader, unlike LuminaireDefinitions above.
        /// </summary>
        public ILuminaireLocationsReader Luminaires { get; }

        public IDaylightingSettingsReader Daylighting { get; }
        public ICalcGridsReader CalcGrids { get; }
    }
}
