// Stand-in for the CAD host's API (Autodesk.Revit.DB.ExtensibleStorage): schemas registered for the session,
// and entities that hold field values on elements. Values are kept as given (lists copied), per schema GUID.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }
    public enum FieldSpecStatus { Valid, InvalidName, InvalidType }
    public enum ContainerType { Simple, Array, Map }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new();
        private readonly List<Field> fields;
        internal Schema(Guid guid, string name, List<Field> fields, AccessLevel read, AccessLevel write, string vendorId)
        {
            GUID = guid; SchemaName = name; this.fields = fields; ReadAccessLevel = read; WriteAccessLevel = write; VendorId = vendorId;
            foreach (var f in fields) f.Schema = this;
        }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        public string Documentation { get; internal set; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }
        /// <summary>
        /// Always true here, even after EraseSchemaAndAllEntities, unlike Revit.
        /// </summary>
        public bool IsValidObject => true;
        /// <summary>
        /// Both always grant access here; Revit checks the Vendor or Application access level
        /// against the calling add-in.
        /// </summary>
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;
        public Field GetField(string name) => fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => fields.ToList();

        public static Schema Lookup(Guid guid) { lock (Registered) return Registered.TryGetValue(guid, out var s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (Registered) return Registered.Values.ToList(); }
        /// <summary>
        /// Here it only removes the schema from the registry and ignores the flag; Revit also
        /// erases the schema's entities.
        /// </summary>
        public static void EraseSchemaAndAllEntities(Schema schema, bool overrideWriteAccessWithUserPermission) { lock (Registered) Registered.Remove(schema.GUID); }
        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID)) throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registered[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class Field
    {
        internal Field(string name, ContainerType container, Type valueType, Type keyType = null)
        { FieldName = name; ContainerType = container; ValueType = valueType; KeyType = keyType; }
        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public Type ValueType { get; }
        public Type KeyType { get; }
        public string Documentation { get; internal set; }
        public Schema Schema { get; internal set; }
        /// <summary>
        /// Always null here, and SetSubSchemaGUID is ignored; in Revit an Entity-typed field
        /// reports its subschema.
        /// </summary>
        public Schema SubSchema => null;
        public bool IsValidObject => true;
        public ForgeTypeId GetSpecTypeId() => new("");
    }

    public class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }
        public FieldBuilder SetDocumentation(string documentation) { Field.Documentation = documentation; return this; }
        /// <summary>
        /// The spec is ignored, so GetSpecTypeId gives an empty id; Revit keeps the field's spec.
        /// </summary>
        public FieldBuilder SetSpec(ForgeTypeId spec) => this;
        public FieldBuilder SetSubSchemaGUID(Guid guid) => this;
        public bool NeedsUnits() => Field.ValueType == typeof(double) || Field.ValueType == typeof(float) || Field.ValueType == typeof(XYZ) || Field.ValueType == typeof(UV);
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<FieldBuilder> fields = new();
        private string name = "";
        private string documentation;
        private string vendorId = "";
        private AccessLevel read = AccessLevel.Public, write = AccessLevel.Public;

        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public static bool GUIDIsValid(Guid guid) => guid != Guid.Empty;
        public static bool AcceptableName(string name) => !string.IsNullOrEmpty(name) && (char.IsLetter(name[0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_');
        public SchemaBuilder SetSchemaName(string schemaName)
        {
            if (!AcceptableName(schemaName)) throw new Exceptions.ArgumentException("The schema name is not acceptable.");
            name = schemaName; return this;
        }
        public SchemaBuilder SetDocumentation(string text) { documentation = text; return this; }
        public SchemaBuilder SetVendorId(string id) { vendorId = id; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { read = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { write = level; return this; }
        public FieldBuilder AddSimpleField(string fieldName, Type type) => Add(new Field(fieldName, ContainerType.Simple, type));
        public FieldBuilder AddArrayField(string fieldName, Type type) => Add(new Field(fieldName, ContainerType.Array, type));
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(new Field(fieldName, ContainerType.Map, valueType, keyType));
        private FieldBuilder Add(Field f)
        {
            if (!AcceptableName(f.FieldName) || fields.Any(x => x.Field.FieldName == f.FieldName)) throw new Exceptions.ArgumentException("The field name is not acceptable.");
            var b = new FieldBuilder(f); fields.Add(b); return b;
        }
        public Schema Finish() => Schema.Register(new Schema(guid, name, fields.Select(b => b.Field).ToList(), read, write, vendorId) { Documentation = documentation });
    }

    /// <summary>The values of one schema's fields, as stored on an element.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> values = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new Exceptions.ArgumentNullException("schema"); }
        public Entity(Guid schemaGuid) : this(Schema.Lookup(schemaGuid)) { }
        public Schema Schema { get; private set; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValidObject => true;
        public bool IsValid() => Schema is not null;

        public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));
        /// <summary>
        /// The unit is ignored: values come back as stored, whereas Revit converts them to that
        /// unit.
        /// </summary>
        public T Get<T>(string fieldName, ForgeTypeId unit) => Get<T>(fieldName);
        public T Get<T>(Field field) => Get<T>(field, (ForgeTypeId)null);
        public T Get<T>(Field field, ForgeTypeId unit)
        {
            if (values.TryGetValue(field.FieldName, out var v)) return (T)v;
            if (field.ContainerType == ContainerType.Array) return (T)(object)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
            if (field.ContainerType == ContainerType.Map) return (T)(object)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            if (typeof(T) == typeof(string)) return (T)(object)"";
            return default;
        }

        public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);
        public void Set<T>(string fieldName, T value, ForgeTypeId unit) => Set(fieldName, value);
        public void Set<T>(Field field, T value, ForgeTypeId unit) => Set(field, value);
        public void Set<T>(Field field, T value)
        {
            // Only the schema is checked here; Revit also rejects a value whose type does not
            // match the field's.
            if (field.Schema != Schema) throw new Exceptions.ArgumentException("The field does not belong to this entity's schema.");
            values[field.FieldName] = value switch
            {
                System.Collections.IList list when field.ContainerType == ContainerType.Array => CopyList(list, field.ValueType),
                _ => value,
            };
        }
        private static object CopyList(System.Collections.IList list, Type element)
        {
            var copy = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
            foreach (var item in list) copy.Add(item);
            return copy;
        }
        public void Clear(string fieldName) => values.Remove(fieldName);
        public void Clear(Field field) => values.Remove(field.FieldName);

        private Field FieldOf(string name) => Schema?.GetField(name) ?? throw new Exceptions.ArgumentException($"The field '{name}' is not in the schema.");

        internal Entity Copy()
        {
            var e = new Entity { Schema = Schema };
            foreach (var kv in values) e.values[kv.Key] = kv.Value is System.Collections.IList l && kv.Value.GetType().IsGenericType ? CopyList(l, kv.Value.GetType().GetGenericArguments()[0]) : kv.Value;
            return e;
        }
    }
}
