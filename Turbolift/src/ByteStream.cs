namespace Turbolift {
    public class ByteStream {
        /// <summary>
        /// The caller owns the stream; this class never disposes it.
        /// </summary>
        public ByteStream(Stream ioStream) => this.ioStream = ioStream;

        // Bounds the allocation a peer can force via the 4-byte length prefix.
        internal const int MaxChunkSize   =         65536; //  64 KB
        /// <summary>
        /// A frame is a four-byte big-endian length followed by that many payload bytes.
        /// </summary>
        internal const int MaxMessageSize = int.MaxValue - 56; // 2 GB - 56 B headroom

        // When non-null, onChunkTransferred is called with the number of bytes
        // transferred in each read or write step.
        /// <summary>
        /// As ReadStream; expectedLength (the size of the previous message, 0 if none) sizes the
        /// buffer the message is gathered in.
        /// </summary>
        public Task<byte[]> ReadStream (CancellationToken cancellationToken, int expectedLength, Action<int>? onChunkTransferred = null)
            => ReadStream(cancellationToken, onChunkTransferred, expectedLength);

        public async Task<byte[]> ReadStream (CancellationToken cancellationToken = default, Action<int>? onChunkTransferred = null, int expectedLength = 0)
        {
            byte[] lengthInBytes = new byte[4];
            // The prefix is read first and counts toward the progress callback like payload bytes.
            await ReadExactly(lengthInBytes, lengthInBytes.Length, cancellationToken, onChunkTransferred);

            int inStreamLength = Bytes2Int(lengthInBytes);
            // A prefix with its top bit set decodes as a negative number and is rejected here, as
            // is any length above MaxMessageSize.
            if (inStreamLength < 0 || inStreamLength > MaxMessageSize)
            {
                throw new IOException($"ByteStream: declared message length {inStreamLength} is invalid (max {MaxMessageSize}).");
            }

            // Read the payload in chunks of at most MaxChunkSize bytes, so the buffer
            // only grows as data actually arrives.
            byte[] chunk = new byte[Math.Min(inStreamLength, MaxChunkSize)];
            // A zero length gives an empty chunk, skips the loop and returns an empty array.
            using var inBuffer = new MemoryStream(Math.Min(inStreamLength, Math.Max(chunk.Length, expectedLength)));
            int remaining = inStreamLength;
            while (remaining > 0)
            {
                // The last chunk may be short. For 150000 bytes the reads are 65536, 65536 and
                // 18928.
                int count = Math.Min(chunk.Length, remaining);
                await ReadExactly(chunk, count, cancellationToken, onChunkTransferred);
                inBuffer.Write(chunk, 0, count);
                remaining -= count;
            }

            return inBuffer.ToArray();
        }
        public async Task<int> WriteStream(byte[] outStream, CancellationToken cancellationToken = default, Action<int>? onChunkTransferred = null)
        {
            byte[] byteLength = Int2Bytes(outStream.Length);
            await ioStream.WriteAsync(byteLength, 0, byteLength.Length, cancellationToken);
            onChunkTransferred?.Invoke(byteLength.Length);

            // Write the payload in chunks of at most MaxChunkSize bytes.
            int offset = 0;
            while (offset < outStream.Length)
            {
                int count = Math.Min(MaxChunkSize, outStream.Length - offset);
                await ioStream.WriteAsync(outStream, offset, count, cancellationToken);
                offset += count;
                onChunkTransferred?.Invoke(count);
            }
            await ioStream.FlushAsync(cancellationToken);
            // The return value counts the prefix, so 10 payload bytes give 14.
            return outStream.Length + 4; // 4-byte length prefix
        }

        // Reads exactly `count` bytes into `buffer`, looping across short reads. Throws
        // EndOfStreamException if the stream closes mid-message.
        async Task ReadExactly(byte[] buffer, int count, CancellationToken cancellationToken, Action<int>? onChunkTransferred = null)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = await ioStream.ReadAsync(buffer, offset, count - offset, cancellationToken);
                if (read == 0)
                {
                    // A clean close before the first prefix byte also lands here, with offset 0.
                    throw new EndOfStreamException($"ByteStream: stream closed after {offset} of {count} expected bytes.");
                }
                offset += read;
                onChunkTransferred?.Invoke(read);
            }
        }

        // Helper functions
        static byte[] Int2Bytes(int intValue)
        {
            byte[] byteValue = new byte[4];

            // Big-endian: 300 (0x12C) becomes 00 00 01 2C. A negative length would not round-trip
            // through these steps.
            byteValue[0] = (byte)(intValue / _firstByte);
            intValue   &=         _firstByte - 1;

            byteValue[1] = (byte)(intValue / _secondByte);
            intValue   &=         _secondByte - 1;

            byteValue[2] = (byte)(intValue / _thirdByte);
            intValue   &=         _thirdByte - 1;

            byteValue[3] = (byte)intValue;

            return byteValue;
        }

        /// <summary>
        /// Bytes 00 00 01 2C give 256 + 44 = 300. A first byte of 0x80 or more overflows to a
        /// negative value.
        /// </summary>
        static int Bytes2Int(byte[] byteValue) => (byteValue[0] * _firstByte) + (byteValue[1] * _secondByte) + (byteValue[2] * _thirdByte) + byteValue[3];

        private Stream ioStream;
        /// <summary>
        /// These are 16777216, 65536 and 256; they must stay in step with Int2Bytes.
        /// </summary>
        static int _firstByte  = (int)Math.Pow(256, 3);
        static int _secondByte = (int)Math.Pow(256, 2);
        static int _thirdByte  = (int)Math.Pow(256, 1);
    }
}
