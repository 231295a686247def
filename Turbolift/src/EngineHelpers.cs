/*
 * Shared constants: the base names of the engine's input and output data files, and a default
 * material ID of -1, visible only within this assembly.
 */
namespace Turbolift;

internal static class EngineHelpers
{
  internal const string GEOMETRYINPUTFILENAME = "Geometry";

  internal const string MATERIALSINPUTFILENAME = "Materials";

  internal const string SPATIALELEMENTSINPUTFILENAME = "SpatialElements";

  internal const string LUMINAIREINPUTFILENAME = "LuminaireData";

  internal const string CALCGRIDINPUTFILENAME = "CalcGridData";

  internal const string CALCGRIDOUTPUTFILENAME = "EngineOutput";

  internal const string LOCALIZEDCALCFILENAME = "LocalizedCalcData";

  internal const long DefaultMaterialID = -1;
}
