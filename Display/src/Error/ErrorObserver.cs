using System.Runtime.InteropServices;

namespace Display.Error
{
    /// <summary>
    /// The native side's hook for reporting errors: it holds, as a plain number, a GCHandle to the
    /// render window's error Handler (see Module1.AllocErrorHandle).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ErrorObserver
    {
        internal LongHandle handle;
    }
}
