/*
 * Enumerates four audit modes with explicit integer values 0 through 3.
 */
namespace WarpBridge.Engine;

internal enum AuditModes
{
    AuditInitializingProject = 0,
    AuditUpdatingMaterials = 1,
    AuditPreprocessing = 2,
    AuditCalculating = 3,
}
