/*
 * Enumerates eight engine actions with explicit integer values 0 through 7.
 */
namespace WarpBridge.Engine;

internal enum EngineAction
{
    Start = 0,
    InitalizeProject = 1,
    CalculateReflectances = 2,
    Preprocess = 3,
    Calculate = 4,
    UpdateMaterials = 5,
    Cancel = 6,
    Close = 7,
}
