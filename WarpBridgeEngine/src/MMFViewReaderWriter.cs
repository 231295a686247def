namespace WarpBridge.Engine
{
    /// <summary>
    /// Reads values from a memory-mapped view at the given offsets.
    /// </summary>
    internal interface IMMFReader
    {
        /// <summary>
        /// Offsets are relative to the start of the view, not to the start of the file.
        /// </summary>
        int ReadInt32(long offset);
        long ReadInt64(long offset);
        void ReadBytes(long offset, byte[] buffer, int arrayOffset, int count);
    }

    /// <summary>
    /// Writes values to a memory-mapped view at the given offsets.
    /// </summary>
    internal interface IMMFWriter
    {
        void WriteInt32(long offset, int value);
        void WriteBytes(long offset, byte[] buffer, int arrayOffset, int count);
    }
}
