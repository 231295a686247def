/*
 * Owns a pointer to a 16-byte native block and frees it through IDisposable. Both dispose paths
 * pass the block to Module1.otm, delete it with size 0x10 to match the NativeBlock layout, then
 * set the pointer to null, so a second dispose does nothing.
 */
namespace Display.zRoot
{
    public class NativeObject : System.IDisposable
    {
        /// <summary>
        /// Null means there is no native block to release.
        /// </summary>
        internal unsafe std.NativeBlock* m_Instance = null;
        internal bool ownedByDisplay = false;

        unsafe void DestroyInstance()
        {
            std.NativeBlock* instance;

            instance = this.m_Instance;
            if (instance != null)
            {
                Module1.otm((std.awh*)instance);
                Module1.delete(instance, 0x10ul);
            }
            this.m_Instance = null;
        }

        unsafe void FinalizeInstance()
        {
            std.NativeBlock* instance;

            instance = this.m_Instance;
            if (instance != null)
            {
                Module1.otm((std.awh*)instance);
                Module1.delete(instance, 0x10ul);
            }
            this.m_Instance = null;
        }

        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.DestroyInstance();
            }
            else
            {
                this.FinalizeInstance();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            global::System.GC.SuppressFinalize(this);
            // Keeps this object reachable until the calls above have returned, so it cannot be
            // collected partway through them.
            global::System.GC.KeepAlive(this);
        }
    }
}
