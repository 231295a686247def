/*
 * Public enumeration of nine engine command codes with fixed values 0 through 8, where 0 marks an
 * unspecified command.
 */
namespace WarpBridge.Engine;

public enum EngineCommandCodes
{
    CommandCodeUnspecified = 0,
    CommandCodeProject = 1,
    CommandCodeCalcscenario = 2,
    CommandCodeCalcresult = 3,
    CommandCodeRenderoutput = 4,
    CommandCodeMateriallist = 5,
    CommandCodeEnginespatialelementlist = 6,
    CommandCodeSurfacemateriallist = 7,
    CommandCodeAuditresult = 8,
}
