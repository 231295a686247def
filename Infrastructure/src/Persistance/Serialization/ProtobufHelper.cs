/*
 * Generic helpers that turn a T into bytes or a file and back through a caller-supplied
 * RuntimeTypeModel, which must already hold T's mappings.
 */
using ProtoBuf.Meta;
using System;
using System.IO;

namespace Infrastructure.Persistance.Serialization
{
    internal static class ProtobufHelper<T>
    {
        internal static byte[] ToByteArray(T thing, RuntimeTypeModel model)
        {
            using var mem = new MemoryStream();
            model.Serialize(mem, thing);
            return mem.ToArray();
        }

        internal static void SerializeToFile(string path, T thing, RuntimeTypeModel model) => File.WriteAllBytes(path, ToByteArray(thing, model));

        internal static T ByteToObject(byte[] arr, RuntimeTypeModel model)
        {
            using var mem = new MemoryStream(arr);
            return model.Deserialize<T>(mem);
        }

        internal static T ByteToObject(ReadOnlyMemory<byte> memory, RuntimeTypeModel model) => model.Deserialize<T>(memory);

        internal static T FileToObject(string filePath, RuntimeTypeModel model)
        {
            if (File.Exists(filePath))
            {
                return ByteToObject(File.ReadAllBytes(filePath), model);
            }
            // A missing file is not an error: it yields default(T), which is null for reference
            // types.
            return default;
        }

        /// <summary>
        /// Deep copy by a byte round trip, so only members mapped in the model reach the copy.
        /// </summary>
        internal static T ProtoDeepCopy(T thing, RuntimeTypeModel model) => ByteToObject(ToByteArray(thing, model), model);
    }
}
