/*
 * Declares one operation that forces a flag reset for a given engine status code.
 */
namespace WarpBridge
{
    internal interface IAuditFlagResetter
    {
        void ForceResetFlags(int engineStatusCode);
    }
}
