/*
 * Defines the message passed over the pipe: a command, source and target components, and an
 * optional typed payload and correlation id, all protobuf-net fields. Constructors fill the header
 * alone, the header with raw bytes and a payload type, or the header with a string encoded as
 * UTF-16 and tagged STRING. Serialize and DeSerialize convert the whole command to and from bytes,
 * and GetData turns the payload back into a typed value by dispatching on PayloadType to the
 * matching ByteArrayConverters decoder.
 */
using ProtoBuf;
using Turbolift.WarpClasses;

namespace Turbolift
{
    [ProtoContract]
    public class PipeCommand
    {
        /// <summary>
        /// protobuf-net uses a parameterless constructor to create instances when deserializing.
        /// </summary>
        public PipeCommand() { }
        public PipeCommand(WarpCommand command, WarpComponent from, WarpComponent to)
        {
            this.Command = command;
            this.Source = from;
            this.Target = to;
        }
        public PipeCommand(WarpCommand command, WarpComponent from, WarpComponent to, WarpPayloadType payloadType, byte[] data)
        {
            this.Command = command;
            this.Source = from;
            this.Target = to;
            this.PayloadType = payloadType;
            this.Payload = data;
        }
        public PipeCommand(WarpCommand command, WarpComponent from, WarpComponent to, String message)
        {
            this.Command = command;
            this.Source = from;
            this.Target = to;
            this.PayloadType = WarpPayloadType.STRING;
            this.Payload = ByteArrayConverters.ToBytes(message);
        }

        /// <summary>
        /// The ProtoMember numbers are the wire tags; changing or reusing one breaks reading
        /// between sides that disagree on the numbering.
        /// </summary>
        [ProtoMember(1)] public WarpCommand       Command           ;
        [ProtoMember(2)] public WarpComponent     Source            ; // Source identifier
        [ProtoMember(3)] public WarpComponent     Target            ; // Target identifier
        /// <summary>
        /// Nullable so an absent field stays null after deserializing, which GetData treats as no
        /// payload.
        /// </summary>
        [ProtoMember(4, IsRequired = false)] public WarpPayloadType? PayloadType        ; // Payload type identifier
        [ProtoMember(5, IsRequired = false)] public byte[]?          Payload           ; // Serialized data
        [ProtoMember(6, IsRequired = false)] public string?          CorrelationId     ;

        public byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, this);
                return stream.ToArray();
            }
        }
        public static PipeCommand DeSerialize(byte[] message)
        {
            using (var stream = new MemoryStream(message))
            {
                return Serializer.Deserialize<PipeCommand>(stream);
            }
        }

        /// <summary>
        /// The smallest serialized command: one field tag and its value. Shorter reads carry no
        /// command.
        /// </summary>
        public const int MinSize = 2;

        /// <summary>
        /// As DeSerialize; messageLength gives the size of this message, which the readers pass to
        /// their next read as a buffer size hint.
        /// </summary>
        public static PipeCommand Deserialize(byte[] message, out int messageLength)
        {
            messageLength = message.Length;
            return DeSerialize(message);
        }

        /// <summary>
        /// Returns the payload as its own runtime type, chosen by PayloadType; it is dynamic, so the
        /// bridge compares and passes it on without casting.
        /// </summary>
        public dynamic GetData()
        {
            // Both must be set; bytes without a type, or a type without bytes, fall through to the
            // NULL result.
            if (this.Payload != null && this.PayloadType != null)
            {
                switch (this.PayloadType)
                {
                    case WarpPayloadType.STRING        : return ByteArrayConverters.ToString              (this.Payload);
                    case WarpPayloadType.BOOL          : return ByteArrayConverters.ToBool                (this.Payload);
                    // STATUS here and ACKNOWLEDGMENTSTATUS below both decode a four-byte int and
                    // cast it to the enum.
                    case WarpPayloadType.STATUS        : return ByteArrayConverters.ToWarpStatus          (this.Payload);
                    case WarpPayloadType.WARPREVITDOC  : return ByteArrayConverters.ToWarpRevitDocument   (this.Payload);
                    case WarpPayloadType.WARPDESIGNERDOC:return ByteArrayConverters.ToWarpDesignerDocument(this.Payload);
                    case WarpPayloadType.RENDERRESULTS : return ByteArrayConverters.ToRenderingOutput     (this.Payload);
                    case WarpPayloadType.AUTHRESULT    : return ByteArrayConverters.ToWarpAuthResult      (this.Payload);
                    case WarpPayloadType.LICENSERESULT : return ByteArrayConverters.ToWarpLicenseResult   (this.Payload);
                    case WarpPayloadType.MATERIALLIST  : return ByteArrayConverters.ToWarpMaterialsList   (this.Payload);
                    case WarpPayloadType.AUDITRESULTS  : return ByteArrayConverters.ToAuditResultsList    (this.Payload);
                    case WarpPayloadType.AUDITCLEAR    : return ByteArrayConverters.ToAuditClear          (this.Payload);
                    case WarpPayloadType.ACKNOWLEDGMENTSTATUS : return ByteArrayConverters.ToAcknowledgmentStatus(this.Payload);
                    // Payload types not listed here also end at the NULL result.
                    default            : break;
                }
            }
            // This is the four-character string NULL, not a null reference; an empty STRING
            // payload instead returns an empty string from the switch.
            return "NULL";
        }
    }
}
