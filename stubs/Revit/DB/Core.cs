// Stand-in for the CAD host's API (Autodesk.Revit.DB): ids, elements, parameters and the document that holds them.
// A document here is a plain in-memory store: elements by id, a transaction flag, the active view; nothing is drawn.
using System.Collections;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
        public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
    }

    public class APIObject : IDisposable
    {
        public virtual bool IsReadOnly => false;
        public void Dispose() { }
    }

    public class Element : IDisposable
    {
        private static readonly Dictionary<Guid, Entity> NoEntities = new();
        internal List<Parameter> parameters = new();
        internal Dictionary<Guid, Entity> entities = new();

        /// <summary>A copy made with MemberwiseClone gets its own parameters and stored entities.</summary>
        internal void DetachCopiedState()
        {
            parameters = parameters.Select(p => p.CopyFor(this)).ToList();
            entities = new Dictionary<Guid, Entity>(entities);
        }

        public Element() { }
        public Element(Document document) { document?.AddElement(this); }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        public virtual string Name { get; set; } = "";
        public Document Document { get; internal set; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public virtual Location Location { get; set; }
        public bool IsValidObject => Document is not null && Document.Contains(Id);
        public bool Pinned { get; set; }
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public ParameterSet Parameters => new(parameters);
        public IList<Parameter> GetOrderedParameters() => parameters.ToList();

        /// <summary>The box the element takes up; held as set by the stand-in document's caller.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        /// <summary>
        /// The view argument is ignored: the same BoundingBox comes back for every view, where
        /// Revit may give a view-specific box or null.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public GeometryElement Geometry { get; set; }
        /// <summary>
        /// The options argument is ignored and the stored Geometry is returned as is, while Revit
        /// builds the geometry from the options on each call.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;

        public ElementId GetTypeId() => TypeId;
        /// <summary>Gives the element another type of the same kind.</summary>
        public ElementId ChangeTypeId(ElementId typeId)
        {
            Document?.CheckModifiable();
            TypeId = typeId;
            if (this is FamilyInstance fi && Document?.GetElement(typeId) is FamilySymbol symbol) fi.Symbol = symbol;
            return Id;
        }
        public bool IsHidden(View view) => view?.IsElementHidden(this) == true;
        /// <summary>
        /// returnPaintMaterials is ignored here; the result is just the MaterialIds list the caller
        /// filled, while Revit looks up the element's actual materials.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds.ToList();
        public List<ElementId> MaterialIds { get; } = new();
        /// <summary>
        /// Only elements whose TypeId is this element's id count as dependents in this stub; Revit
        /// returns every element that depends on this one.
        /// </summary>
        public ICollection<ElementId> GetDependentElements(ElementFilter filter)
            => Document?.Elements.Where(e => e.TypeId == Id && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList() ?? new List<ElementId>();

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => parameters.Where(p => p.Definition.Name == name).ToList();
        public Parameter get_Parameter(BuiltInParameter parameter) => parameters.FirstOrDefault(p => p.BuiltInParameter == parameter);
        public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public Parameter get_Parameter(Definition definition) => parameters.FirstOrDefault(p => p.Definition.Name == definition?.Name);

        /// <summary>Adds a parameter to the element (the stand-in's way of giving elements their parameters).</summary>
        public Parameter AddParameter(string name, StorageType storageType, object value = null, BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? sharedGuid = null)
        {
            var p = new Parameter(this, new InternalDefinition(name, storageType) { BuiltInParameter = builtIn }, storageType, sharedGuid);
            if (value is not null) p.SetValue(value);
            parameters.Add(p);
            return p;
        }

        public Entity GetEntity(Schema schema) => schema is not null && entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        public void SetEntity(Entity entity)
        {
            Document?.CheckModifiable();
            entities[entity.Schema.GUID] = entity.Copy();
        }
        public bool DeleteEntity(Schema schema) { Document?.CheckModifiable(); return entities.Remove(schema.GUID); }
        public IList<Guid> GetEntitySchemaGuids() => entities.Keys.ToList();

        public virtual void Dispose() { }
        public override string ToString() => $"{GetType().Name} {Id} {Name}";
    }

    public class ElementType : Element
    {
        public ElementType Duplicate(string name)
        {
            Document.CheckModifiable();
            var copy = (ElementType)MemberwiseClone();
            copy.Id = ElementId.InvalidElementId; copy.Name = name; copy.UniqueId = Guid.NewGuid().ToString();
            return Document.AddElement(copy);
        }
        public string FamilyName { get; set; } = "";
        /// <summary>
        /// Always true in this stub, while Revit says false for types that cannot be deleted.
        /// </summary>
        public bool CanBeDeleted => true;
    }

    public class WorksetId
    {
        public static readonly WorksetId InvalidWorksetId = new(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public bool Empty() => string.IsNullOrEmpty(TypeId);
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => obj is ForgeTypeId f && Equals(f);
        public override int GetHashCode() => TypeId?.GetHashCode() ?? 0;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data");
        public static ForgeTypeId IdentityData { get; } = new("autodesk.parameter.group:identityData");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
    }

    public static class SpecTypeId
    {
        public static class String { public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0"); }
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public abstract class Definition
    {
        public string Name { get; protected set; } = "";
        public ForgeTypeId TypeId { get; protected set; } = new("");
        public ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId DataType { get; set; } = SpecTypeId.String.Text;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId ?? DB.GroupTypeId.Data;
        public ForgeTypeId GroupTypeId { get; set; }
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, StorageType storageType = StorageType.String)
        {
            Name = name; TypeId = new ForgeTypeId("parameter:" + name); StorageType = storageType;
        }
        public StorageType StorageType { get; }
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        public bool VariesAcrossGroups { get; set; }
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
    }

    public class Parameter
    {
        private object value;
        public Parameter(Element element, Definition definition, StorageType storageType, Guid? sharedGuid = null)
        {
            Element = element; Definition = definition; StorageType = storageType;
            if (sharedGuid.HasValue) { IsShared = true; GUID = sharedGuid.Value; }
        }
        public Element Element { get; private set; }
        public Definition Definition { get; }
        internal Parameter CopyFor(Element element) { var copy = (Parameter)MemberwiseClone(); copy.Element = element; return copy; }
        public StorageType StorageType { get; }
        public bool IsShared { get; }
        public Guid GUID { get; }
        public bool IsReadOnly { get; set; }
        public bool UserModifiable => !IsReadOnly;
        public bool HasValue => value is not null;
        public ElementId Id => (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        public BuiltInParameter BuiltInParameter => (Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
        /// <summary>
        /// Always feet in this stub, whatever the parameter's spec; Revit gives the unit the
        /// parameter's value is shown in.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Feet;

        public string AsString() => StorageType == StorageType.String ? value as string : null;
        public double AsDouble() => value is double d ? d : value is int i ? i : 0.0;
        public int AsInteger() => value is int i ? i : 0;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Numbers are formatted with the current culture and no units here, whereas Revit formats
        /// the value with the document's unit settings.
        /// </summary>
        public string AsValueString() => value switch
        {
            null => null,
            double d => d.ToString(System.Globalization.CultureInfo.CurrentCulture),
            ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.ToString(),
            _ => value.ToString(),
        };

        public bool Set(string v) { if (StorageType != StorageType.String) return false; return SetValue(v); }
        public bool Set(double v) { if (StorageType != StorageType.Double) return false; return SetValue(v); }
        public bool Set(int v) { if (StorageType == StorageType.Double) return SetValue((double)v); if (StorageType != StorageType.Integer) return false; return SetValue(v); }
        public bool Set(ElementId v) { if (StorageType != StorageType.ElementId) return false; return SetValue(v); }
        public bool Set(bool v) => Set(v ? 1 : 0);
        /// <summary>A colour is kept as the host keeps colour parameters: one integer, red in the low byte.</summary>
        public bool Set(Color v) => Set(v.Red | (v.Green << 8) | (v.Blue << 16));
        /// <summary>
        /// SetValueString is just Set(string) in this stub, so it returns false for any non-string
        /// storage; Revit parses the text with the document's units.
        /// </summary>
        public bool SetValueString(string v) => Set(v);
        /// <summary>
        /// ClearValue here skips the read-only and open-transaction checks that SetValue makes.
        /// </summary>
        public bool ClearValue() { value = null; return true; }

        internal bool SetValue(object v)
        {
            if (IsReadOnly) return false;
            Element?.Document?.CheckModifiable();
            value = v;
            return true;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> items;
        public ParameterSet(List<Parameter> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Category
    {
        private static readonly Dictionary<long, string> Names = new();
        internal Category(BuiltInCategory bic, string name) { BuiltInCategory = bic; Id = new ElementId(bic); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        public Category Parent { get; set; }
        public CategoryNameMap SubCategories { get; } = new();
        /// <summary>
        /// These three are fixed at true in this stub, whereas Revit answers per category.
        /// </summary>
        public bool AllowsBoundParameters => true;
        public bool IsVisibleInUI => true;
        public bool CanAddSubcategory => true;
        public Color LineColor { get; set; } = new(0, 0, 0);
        public Material Material { get; set; }
        public bool HasMaterialQuantities => CategoryType == CategoryType.Model;
        public bool get_AllowsVisibilityControl(View view) => true;
        public bool get_Visible(View view) => view?.GetCategoryHidden(Id) != true;
        public void set_Visible(View view, bool visible) => view?.SetCategoryHidden(Id, !visible);

        public static Category GetCategory(Document document, BuiltInCategory bic) => document.Settings.Categories.get_Item(bic);
        public static Category GetCategory(Document document, ElementId id) => document.Settings.Categories.Find(id);
        public static bool IsBuiltInCategory(ElementId id) => id is not null && id.Value < 0 && Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value);
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class CategoryNameMap : IEnumerable<Category>
    {
        internal readonly Dictionary<string, Category> map = new();
        public int Size => map.Count;
        public bool Contains(string name) => map.ContainsKey(name);
        public Category get_Item(string name) => map.TryGetValue(name, out var c) ? c : null;
        public IEnumerator<Category> GetEnumerator() => map.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's categories: every built-in category, created on first ask.</summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> byBic = new();
        public Category get_Item(BuiltInCategory bic)
        {
            if (bic == BuiltInCategory.INVALID) return null;
            if (!byBic.TryGetValue(bic, out var c))
            {
                var name = bic.ToString().StartsWith("OST_") ? bic.ToString()[4..] : bic.ToString();
                c = new Category(bic, name) { CategoryType = name.Contains("Tags") || name is "Grids" or "Levels" or "ElevationMarks" or "Lines" or "Views" ? CategoryType.Annotation : CategoryType.Model };
                byBic[bic] = c;
            }
            return c;
        }
        public Category get_Item(string name) => this.FirstOrDefault(c => c.Name == name);
        public Category Find(ElementId id) => id is not null && Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value) ? get_Item((BuiltInCategory)(int)id.Value) : null;
        public int Size => Enum.GetValues<BuiltInCategory>().Length - 1;
        public IEnumerator<Category> GetEnumerator() => Enum.GetValues<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID).Select(get_Item).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> items = new();
        public bool Insert(Category category) { if (category is null || items.Contains(category)) return false; items.Add(category); return true; }
        public bool Contains(Category category) => items.Contains(category);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new();
    }
}
