/*
 * Assembles a whole project from an IProjectReader by building each primitive from its matching
 * sub-reader in a fixed order: settings, surfaces, luminaire definitions, luminaire locations,
 * daylighting, calc grids. Each constructor initializes and drains its own reader. The fields are
 * set once here and are readonly after that, and an exception in any step leaves no container.
 */
namespace VelsaZo.CalcPrimitives
{
    public class ProjectContainer
    {
        private readonly ProjectSettings _ProjectSettings;
        private readonly SurfacesPrimitive _Surfaces;
        private readonly LuminaireDefinitionsPrimitive _LuminaireDefinitions;
        private readonly LuminaireLocationsPrimitive _Luminaires;
        private readonly DaylightingSettings _Daylighting;
        private readonly CalcGridsPrimitive _CalcGrids;

        /// <summary>
        /// Getters hand out the held objects themselves, so every caller shares the same
        /// primitives.
        /// </summary>
        public ProjectSettings Settings { get { return _ProjectSettings; } }

        public SurfacesPrimitive Surfaces { get { return _Surfaces; } }

        public LuminaireDefinitionsPrimitive LuminaireDefinitions { get { return _LuminaireDefinitions; } }

        public LuminaireLocationsPrimitive Luminaires { get { return _Luminaires; } }

        public DaylightingSettings Daylighting { get { return _Daylighting; } }

        public CalcGridsPrimitive CalcGrids { get { return _CalcGrids; } }

        public ProjectContainer(IProjectReader projectReader)
        {
            _ProjectSettings = new ProjectSettings(projectReader.Settings);
            _Surfaces = new SurfacesPrimitive(projectReader.Surfaces);
            _LuminaireDefinitions = new LuminaireDefinitionsPrimitive(projectReader.LuminaireDefinitions);
            _Luminaires = new LuminaireLocationsPrimitive(projectReader.Luminaires);
            _Daylighting = new DaylightingSettings(projectReader.Daylighting);
            _CalcGrids = new CalcGridsPrimitive(projectReader.CalcGrids);
        }
    }
}
