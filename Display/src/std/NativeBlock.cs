/*
 * Lays out a 16-byte native block; ReleaseBlock passes a pointer to one to Module1.otm.
 */
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct NativeBlock
    {
        private long data;

        public static unsafe void ReleaseBlock(NativeBlock* block)
        {
            Module1.otm((awh*)block);
        }
    }
}
