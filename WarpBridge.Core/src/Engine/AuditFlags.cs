/*
 * Enumerates five audit-pass flags with explicit integer values 0 through 4.
 */
namespace WarpBridge.Engine;

internal enum AuditFlags
{
    AuditInitializePassed = 0,
    AuditMaterialsPassed = 1,
    AuditPreprocessPassed = 2,
    AuditCalculatePassed = 3,
    AuditRenderPassed = 4,
}
