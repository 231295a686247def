/*
 * Pairs each payload type carried by PipeCommand with a decoder (the To methods) and an encoder
 * (the ToBytes extensions), so bytes written by one side are read back by the matching decoder.
 * Simple values use fixed forms: one byte for bool, UTF-16 for strings, a four-byte int for the
 * enums. Documents and envelopes call their own Serialize and Deserialize; the other result types
 * and lists go through protobuf-net over a MemoryStream.
 */
using System.IO;
using System.Text;
using ProtoBuf;
using SydeRa.Interop;
using Turbolift.WarpClasses;

namespace Turbolift
{
    public static class ByteArrayConverters
    {
        /// <summary>
        /// Only a first byte of exactly 1 is true; empty input or any other value, e.g. 2, reads as
        /// false.
        /// </summary>
        public static bool              ToBool            (byte[] bytes) => (bytes.Length == 0) ? false : bytes[0] == 1 ? true : false;
        public static string            ToString          (byte[] bytes) => new UnicodeEncoding().GetString(bytes);
        /// <summary>
        /// Reads the first four bytes in the machine's byte order and throws on fewer than four;
        /// extra bytes are ignored.
        /// </summary>
        public static int               ToInt             (byte[] bytes) => BitConverter.ToInt32(bytes, 0);
        /// <summary>
        /// No range check: an int that matches no WarpStatus member still casts and comes back as
        /// that number.
        /// </summary>
        internal static WarpStatus      ToWarpStatus      (byte[] bytes) => (WarpStatus)ToInt(bytes);
        public static WarpRevitDocument ToWarpRevitDocument(byte[] bytes) => WarpRevitDocument .Deserialize(bytes);
        public static WarpDesignerDocument ToWarpDesignerDocument(byte[] bytes) => WarpDesignerDocument .Deserialize(bytes);

        /// <summary>
        /// Each of these four reads the whole array as one protobuf-net message of the named type.
        /// </summary>
        public static RenderingOutput        ToRenderingOutput    (byte[] bytes) { using var stream = new MemoryStream(bytes); return Serializer.Deserialize<RenderingOutput        >(stream); }
        public static WarpAuthResult         ToWarpAuthResult     (byte[] bytes) { using var stream = new MemoryStream(bytes); return Serializer.Deserialize<WarpAuthResult         >(stream); }
        public static WarpLicenseResult      ToWarpLicenseResult  (byte[] bytes) { using var stream = new MemoryStream(bytes); return Serializer.Deserialize<WarpLicenseResult      >(stream); }
        public static List<WarpMaterial>     ToWarpMaterialsList  (byte[] bytes) { using var stream = new MemoryStream(bytes); return Serializer.Deserialize<List<WarpMaterial>     >(stream); }

        public static List<WarpEngineAudit>  ToAuditResultsList   (byte[] bytes)
        {
            // An empty payload, which ToBytes writes for a null list, gives an empty list, so a
            // null sent arrives as an empty list.
            if (bytes.Length == 0) return new List<WarpEngineAudit>();
            using var stream = new MemoryStream(bytes);
            return Serializer.Deserialize<List<WarpEngineAudit>>(stream);
        }

        public static WarpEngineAuditPhase   ToAuditClear         (byte[] bytes)
        {
            // Mirrors ToBytes(WarpEngineAuditPhase?): a null phase travels as zero bytes and
            // returns as UNSPECIFIED.
            if (bytes.Length == 0) return WarpEngineAuditPhase.UNSPECIFIED;
            using var stream = new MemoryStream(bytes);
            return Serializer.Deserialize<WarpEngineAuditPhase>(stream);
        }

        public static AcknowledgmentStatus   ToAcknowledgmentStatus       (byte[] bytes) => (AcknowledgmentStatus)ToInt(bytes);
        /// <summary>
        /// Reads an enum payload written as a four-byte int (ToBytes of WarpStatus or AcknowledgmentStatus).
        /// </summary>
        public static T                      FromBytes<T>                 (this byte[] bytes) where T : struct, Enum => (T)Enum.ToObject(typeof(T), ToInt(bytes));

        internal static RpcEnvelope             ToRpcEnvelope            (byte[] bytes) => RpcEnvelope            .Deserialize(bytes);
        internal static RpcResponseEnvelope     ToRpcResponseEnvelope    (byte[] bytes) => RpcResponseEnvelope    .Deserialize(bytes);

        // ---------------------------------------------------------------------

        public static byte[] ToBytes(this bool        boolData  ) => boolData ? [1] : new byte[1];
        /// <summary>
        /// UTF-16 without a byte-order mark, the form ToString reads back.
        /// </summary>
        public static byte[] ToBytes(this string      stringData) => new UnicodeEncoding().GetBytes(stringData);
        /// <summary>
        /// Machine byte order; on a little-endian host 258 becomes 02 01 00 00.
        /// </summary>
        public static byte[] ToBytes(this int         intData   ) => BitConverter.GetBytes(intData);
        public static byte[] ToBytes(this long        longData  ) => BitConverter.GetBytes(longData);
        public static byte[] ToBytes(this WarpStatus  warpStatus) => ToBytes((int)warpStatus);
        /// <summary>
        /// A null document becomes an empty array rather than a call on null.
        /// </summary>
        public static byte[] ToBytes(this WarpRevitDocument warpRevitDoc    ) => warpRevitDoc    == null ? Array.Empty<byte>() : warpRevitDoc    .Serialize();
        public static byte[] ToBytes(this WarpDesignerDocument warpDesignerDoc) => warpDesignerDoc == null ? Array.Empty<byte>() : warpDesignerDoc.Serialize();

        public static byte[] ToBytes(this RenderingOutput render)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, render);
                return stream.ToArray();
            }
        }
        public static byte[] ToBytes(this WarpAuthResult auth)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, auth);
                return stream.ToArray();
            }
        }
        public static byte[] ToBytes(this WarpLicenseResult licenseResult)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, licenseResult);
                return stream.ToArray();
            }
        }

        public static byte[] ToBytes(this List<WarpMaterial> materials)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, materials);
                return stream.ToArray();
            }
        }

        public static byte[] ToBytes(this List<WarpEngineAudit> auditResults)
        {
            if (auditResults == null) return Array.Empty<byte>();
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, auditResults);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Nullable so that null can be sent as an empty payload.
        /// </summary>
        public static byte[] ToBytes(this WarpEngineAuditPhase? engineAuditPhase)
        {
            if (engineAuditPhase == null) return Array.Empty<byte>();
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, engineAuditPhase);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Same four-byte int form as WarpStatus, read back by ToAcknowledgmentStatus or
        /// FromBytes&lt;T&gt;.
        /// </summary>
        public static byte[] ToBytes(this AcknowledgmentStatus status)
            => ToBytes((int)status);

        internal static byte[] ToBytes(this RpcEnvelope         envelope) => envelope.Serialize();
        internal static byte[] ToBytes(this RpcResponseEnvelope response) => response.Serialize();
    }
}
