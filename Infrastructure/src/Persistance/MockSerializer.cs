using Infrastructure.Persistance.Serialization;
using ProtoBuf.Meta;

namespace Infrastructure.Persistance
{
    /// <summary>
    /// Turns undo items (and the entities inside them) into bytes and back, with the same protobuf
    /// schema the SQLite repositories use. DiskBackedUndoStack keeps one such blob per file.
    /// </summary>
    internal static class MockSerializer
    {
        private static readonly RuntimeTypeModel model = CreateModel();

        private static RuntimeTypeModel CreateModel()
        {
            var model = RuntimeTypeModel.Create(nameof(MockSerializer));
            EntityModel.DefineEntityMetaInfo(model);
            DrawingEntityModel.DefineEntityMetaInfo(model);
            UndoModel.DefineEntityMetaInfo(model);
            return model;
        }

        public static byte[] ToBytes<T>(T item) => ProtobufHelper<T>.ToByteArray(item, model);

        public static T ToObject<T>(byte[] bytes) => ProtobufHelper<T>.ByteToObject(bytes, model);
    }
}
