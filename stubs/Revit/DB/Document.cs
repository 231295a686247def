// Stand-in for the CAD host's API (Autodesk.Revit.DB): the document, its transactions and the element collector.
// The document holds its elements in memory; a transaction only marks the document modifiable and keeps a
// snapshot of the element set so that a roll-back restores it.
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        private readonly Dictionary<long, Element> elements = new();
        private long nextId = 100000;
        internal int openTransactions;

        public Document() : this("Project1") { }
        public Document(string title, bool isFamilyDocument = false)
        {
            Title = title;
            IsFamilyDocument = isFamilyDocument;
            Create = new Creation.Document(this);
            FamilyCreate = new Creation.FamilyItemFactory(this);
            if (isFamilyDocument) FamilyManager = new FamilyManager(this);
            ProjectInformation = new ProjectInfo();
            AddElement(ProjectInformation);
        }

        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; internal set; }
        public bool IsLinked { get; set; }
        public bool IsValidObject { get; private set; } = true;
        public bool IsModifiable => openTransactions > 0;
        public Application Application { get; set; }
        public Settings Settings { get; } = new();
        public ProjectInfo ProjectInformation { get; }
        public Creation.Document Create { get; }
        public Creation.FamilyItemFactory FamilyCreate { get; }
        public FamilyManager FamilyManager { get; }
        public Family OwnerFamily { get; set; }
        public BindingMap ParameterBindings { get; } = new();
        public PhaseArray Phases => new(Elements.OfType<Phase>());
        public View ActiveView { get; set; }
        public Units GetUnits() => Units;
        public Units Units { get; set; } = new(UnitSystem.Imperial);
        public DisplayUnit DisplayUnitSystem => Units.UnitSystem == UnitSystem.Metric ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL;

        /// <summary>Every element the document holds (the stand-in's view of its store).</summary>
        public IEnumerable<Element> Elements => elements.Values;
        internal bool Contains(ElementId id) => id is not null && elements.ContainsKey(id.Value);

        /// <summary>Puts an element into the document and gives it an id (stand-in: how elements come to exist).</summary>
        public T AddElement<T>(T element) where T : Element
        {
            if (element.Document == this && Contains(element.Id)) return element;
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements[element.Id.Value] = element;
            IsModified = true;
            return element;
        }

        public Element GetElement(ElementId id) => id is not null && elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            CheckModifiable();
            var removed = new List<ElementId>();
            if (id is null || !elements.ContainsKey(id.Value)) throw new ArgumentException("The element does not exist in the document.", nameof(id));
            Remove(id, removed);
            return removed;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            CheckModifiable();
            var removed = new List<ElementId>();
            foreach (var id in ids.ToList()) if (Contains(id)) Remove(id, removed);
            return removed;
        }

        private void Remove(ElementId id, List<ElementId> removed)
        {
            if (!elements.Remove(id.Value, out var element)) return;
            element.Document = null;
            removed.Add(id);
            // Elements that stand on the deleted one go with it: instances of a type, views' own annotations.
            foreach (var dependent in elements.Values.Where(e => e.TypeId == id || e.OwnerViewId == id || (e is FamilySymbol s && s.FamilyId == id)).Select(e => e.Id).ToList())
                Remove(dependent, removed);
            IsModified = true;
        }

        /// <summary>
        /// Does nothing in this stub, unlike the host, where Regenerate updates the model's
        /// geometry and dependent data after changes.
        /// </summary>
        public void Regenerate() { }
        /// <summary>
        /// Writes nothing to disk in this stub, unlike the host, which saves the file. Here it only
        /// clears IsModified, counts the save and issues a new version id.
        /// </summary>
        public bool Save() { IsModified = false; numberOfSaves++; versionGuid = Guid.NewGuid(); return true; }
        /// <summary>
        /// Writes no file in this stub, unlike the host, which saves a copy at the path. Here it
        /// only records the path, clears IsModified and counts the save.
        /// </summary>
        public void SaveAs(string path) { PathName = path; IsModified = false; numberOfSaves++; versionGuid = Guid.NewGuid(); }

        private int numberOfSaves;
        private Guid versionGuid = Guid.NewGuid();

        /// <summary>How many times the document was saved, and the id of its saved state (new on each save).</summary>
        public static DocumentVersion GetDocumentVersion(Document document) => new(document.numberOfSaves, document.versionGuid);
        /// <summary>
        /// Ignores saveModified in this stub and never saves, unlike the host, where Close(true)
        /// saves the changes first. Here it only marks the document invalid.
        /// </summary>
        public bool Close(bool saveModified = false) { IsValidObject = false; return true; }
        public void Dispose() { }

        /// <summary>Model changes need an open transaction, as in the host.</summary>
        internal void CheckModifiable()
        {
            if (!IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal Dictionary<long, Element> Snapshot() => new(elements);
        internal void Restore(Dictionary<long, Element> snapshot)
        {
            foreach (var e in elements.Values) e.Document = null;
            elements.Clear();
            foreach (var kv in snapshot) { elements[kv.Key] = kv.Value; kv.Value.Document = this; }
        }

        public bool LoadFamily(string fileName, out Family family) => LoadFamily(fileName, null, out family);
        /// <summary>
        /// Ignores options and never reads the file in this stub, unlike the host, which loads the
        /// family's content. Here it only checks that the file exists, then adds a family named
        /// after the file with one symbol of the same name.
        /// </summary>
        public bool LoadFamily(string fileName, IFamilyLoadOptions options, out Family family)
        {
            CheckModifiable();
            var name = Path.GetFileNameWithoutExtension(fileName);
            family = Elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (family is not null) return false;
            if (!File.Exists(fileName)) return false;
            family = AddElement(new Family { Name = name });
            var symbol = AddElement(new FamilySymbol { Name = name, FamilyId = family.Id, Family = family });
            family.SymbolIds.Add(symbol.Id);
            return true;
        }
        public bool LoadFamily(string fileName) => LoadFamily(fileName, out _);

        /// <summary>
        /// Opens a family for editing: a family document that knows its family and parameters. It stays
        /// open until closed, and editing the family again returns it, as in the host.
        /// </summary>
        public Document EditFamily(Family family)
        {
            if (IsModifiable) throw new InvalidOperationException("EditFamily cannot be called while a transaction is open.");
            if (openFamilyDocuments.TryGetValue(family.Id.Value, out var open) && open.IsValidObject) return open;
            var familyDocument = new Document(family.Name, true) { Application = Application, OwnerFamily = family, SourceDocument = this };
            familyDocument.OwnerFamily = family;
            foreach (var p in family.FamilyParameters) familyDocument.FamilyManager.parameters.Add(p);
            return openFamilyDocuments[family.Id.Value] = familyDocument;
        }

        private readonly Dictionary<long, Document> openFamilyDocuments = new();

        internal Document SourceDocument { get; set; }

        public Family LoadFamily(Document targetDocument) => LoadFamily(targetDocument, null);
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions options)
        {
            if (!IsFamilyDocument) throw new InvalidOperationException("Only a family document can be loaded into another document.");
            var family = OwnerFamily is not null && targetDocument.Contains(OwnerFamily.Id)
                ? OwnerFamily
                : targetDocument.Elements.OfType<Family>().FirstOrDefault(f => f.Name == Title);
            if (family is null)
            {
                targetDocument.openTransactions++;
                try
                {
                    family = targetDocument.AddElement(new Family { Name = Title });
                }
                finally { targetDocument.openTransactions--; }
            }
            family.FamilyParameters.Clear();
            family.FamilyParameters.AddRange(FamilyManager.parameters);
            var typeNames = FamilyManager.Types.Select(t => t.Name).DefaultIfEmpty(Title).ToList();
            targetDocument.openTransactions++;
            try
            {
                foreach (var name in typeNames)
                {
                    var symbol = family.GetFamilySymbolIds().Select(targetDocument.GetElement).OfType<FamilySymbol>().FirstOrDefault(s => s.Name == name);
                    if (symbol is null)
                    {
                        symbol = targetDocument.AddElement(new FamilySymbol { Name = name, FamilyId = family.Id, Family = family });
                        symbol.Category = family.FamilyCategory;
                        family.SymbolIds.Add(symbol.Id);
                    }
                    // The type's values of the family's type parameters reach the project's type; a shared
                    // parameter brings its parameter element into the project.
                    var type = FamilyManager.Types.FirstOrDefault(t => t.Name == name);
                    foreach (var p in FamilyManager.parameters.Where(p => !p.IsInstance))
                    {
                        if (p.Definition is ExternalDefinition shared) SharedParameterElement.Create(targetDocument, shared);
                        var parameter = symbol.LookupParameter(p.Definition.Name) ?? symbol.AddParameter(p.Definition.Name, p.StorageType, sharedGuid: p.IsShared ? p.GUID : null);
                        if (type is not null && type.values.TryGetValue(p, out var value)) parameter.SetValue(value);
                    }
                }
            }
            finally { targetDocument.openTransactions--; }
            return family;
        }

        public override int GetHashCode() => base.GetHashCode();
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public bool IsEqual(Document other) => ReferenceEquals(this, other);
    }

    public enum DisplayUnit { IMPERIAL, METRIC }
    public enum UnitSystem { Imperial, Metric }

    public class Units
    {
        public Units(UnitSystem unitSystem) { UnitSystem = unitSystem; }
        public UnitSystem UnitSystem { get; }
        /// <summary>
        /// Ignores spec in this stub, unlike the host, which keeps format options per spec. Here
        /// every spec gives meters for a metric document and feet otherwise.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId spec) => new(UnitSystem == UnitSystem.Metric ? UnitTypeId.Meters : UnitTypeId.Feet);
    }

    public class FormatOptions
    {
        public FormatOptions(ForgeTypeId unit) { UnitTypeId = unit; }
        public ForgeTypeId UnitTypeId { get; }
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
    }

    public class ProjectInfo : Element
    {
        public ProjectInfo() { Name = "Project Information"; }
        public string Number { get; set; } = "";
        public string Address { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string BuildingName { get; set; } = "";
        public string OrganizationName { get; set; } = "";
        public string OrganizationDescription { get; set; } = "";
        public string Author { get; set; } = "";
        public string Status { get; set; } = "";
        public string IssueDate { get; set; } = "";
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private Dictionary<long, Element> snapshot;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions failureHandlingOptions = new();

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { this.document = document; Name = name; }
        public string Name { get; }
        public bool HasStarted() => status == TransactionStatus.Started;
        public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => status;
        public bool IsValidObject => true;

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The transaction has already been started.");
            if (document.IsReadOnly) throw new InvalidOperationException("The document is read-only.");
            snapshot = document.Snapshot();
            document.openTransactions++;
            return status = TransactionStatus.Started;
        }
        /// <summary>
        /// Ignores name in this stub, unlike the host, where Start(name) names the transaction.
        /// Name keeps whatever the constructor was given.
        /// </summary>
        public TransactionStatus Start(string name) => Start();

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            document.openTransactions--;
            return status = TransactionStatus.Committed;
        }
        /// <summary>
        /// Stores the options but runs no failure processing in this stub, unlike the host. There,
        /// committing calls the options' failures preprocessor. Here the preprocessor is never
        /// called and the commit always succeeds.
        /// </summary>
        public TransactionStatus Commit(FailureHandlingOptions options) { failureHandlingOptions = options; return Commit(); }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            document.openTransactions--;
            document.Restore(snapshot);
            return status = TransactionStatus.RolledBack;
        }
        /// <summary>
        /// Ignores options in this stub, unlike the host, where the failure handling options passed
        /// to RollBack apply to it.
        /// </summary>
        public TransactionStatus RollBack(FailureHandlingOptions options) => RollBack();

        public FailureHandlingOptions GetFailureHandlingOptions() => failureHandlingOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureHandlingOptions = options;

        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private Dictionary<long, Element> snapshot;
        private bool started;
        public SubTransaction(Document document) { this.document = document; }
        public TransactionStatus Start() { document.CheckModifiable(); snapshot = document.Snapshot(); started = true; return TransactionStatus.Started; }
        public TransactionStatus Commit() { started = false; return TransactionStatus.Committed; }
        public TransactionStatus RollBack() { if (started) document.Restore(snapshot); started = false; return TransactionStatus.RolledBack; }
        public void Dispose() { if (started) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private Dictionary<long, Element> snapshot;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { this.document = document; }
        public TransactionStatus Start() { snapshot = document.Snapshot(); return status = TransactionStatus.Started; }
        public TransactionStatus Assimilate() => status = TransactionStatus.Committed;
        public TransactionStatus Commit() => status = TransactionStatus.Committed;
        public TransactionStatus RollBack() { document.Restore(snapshot); return status = TransactionStatus.RolledBack; }
        public bool HasStarted() => status == TransactionStatus.Started;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor FailuresPreprocessor { get; private set; }
        public bool ClearAfterRollback { get; private set; }
        public bool DelayedMiniWarnings { get; private set; }
        public bool ForcedModalHandling { get; private set; } = true;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { FailuresPreprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool value) { ClearAfterRollback = value; return this; }
        public FailureHandlingOptions SetDelayedMiniWarnings(bool value) { DelayedMiniWarnings = value; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool value) { ForcedModalHandling = value; return this; }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is FailureDefinitionId f && f.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureSeverity severity, string description, FailureDefinitionId id, ICollection<ElementId> failing)
        { Severity = severity; Description = description; Id = id; FailingElementIds = failing; }
        private FailureSeverity Severity { get; }
        private string Description { get; }
        private FailureDefinitionId Id { get; }
        private ICollection<ElementId> FailingElementIds { get; }
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public FailureDefinitionId GetFailureDefinitionId() => Id;
        public ICollection<ElementId> GetFailingElementIds() => FailingElementIds;
        /// <summary>
        /// Always false in this stub, unlike the host, where a failure message can offer
        /// resolutions.
        /// </summary>
        public bool HasResolutions() => false;
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages = new();
        public FailuresAccessor(Document document) { Document = document; }
        public Document Document { get; }
        public void Add(FailureSeverity severity, string description) => messages.Add(new FailureMessageAccessor(severity, description, new FailureDefinitionId(Guid.Empty), new List<ElementId>()));
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => messages.Where(m => m.GetSeverity() == severity).ToList();
        public FailureSeverity GetSeverity() => messages.Count == 0 ? FailureSeverity.None : messages.Max(m => m.GetSeverity());
        public void DeleteWarning(FailureMessageAccessor message) => messages.Remove(message);
        public void DeleteAllWarnings() => messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor message) => messages.Remove(message);
        /// <summary>
        /// Always gives an empty string in this stub, unlike the host, which gives the name of the
        /// transaction being processed.
        /// </summary>
        public string GetTransactionName() => "";
    }

    /// <summary>Picks elements out of a document by class, category, type-ness and view.</summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> filters = new();

        public FilteredElementCollector(Document document) { this.document = document; }
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            this.document = document;
            filters.Add(e => e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId);
            var view = document.GetElement(viewId) as View;
            if (view is not null) filters.Add(e => !view.IsElementHidden(e));
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> ids)
        {
            this.document = document;
            var set = ids.ToHashSet();
            filters.Add(e => set.Contains(e.Id));
        }

        public FilteredElementCollector OfClass(Type type) { filters.Add(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { filters.Add(e => e.Category?.BuiltInCategory == category); return this; }
        public FilteredElementCollector OfCategoryId(ElementId categoryId) { filters.Add(e => e.Category?.Id == categoryId); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { filters.Add(e => e is not ElementType); return this; }
        public FilteredElementCollector WhereElementIsElementType() { filters.Add(e => e is ElementType); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { filters.Add(filter.PassesFilter); return this; }
        public FilteredElementCollector WhereElementIsViewIndependent() { filters.Add(e => e.OwnerViewId == ElementId.InvalidElementId); return this; }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { var set = ids.ToHashSet(); filters.Add(e => !set.Contains(e.Id)); return this; }
        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var mine = ToElementIds().ToHashSet(); var theirs = other.ToElementIds().ToHashSet();
            mine.UnionWith(theirs);
            filters.Clear(); filters.Add(e => mine.Contains(e.Id));
            return this;
        }
        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            var theirs = other.ToElementIds().ToHashSet(); filters.Add(e => theirs.Contains(e.Id)); return this;
        }

        /// <summary>
        /// Iterates even when no filter has been added, so a bare collector yields every element.
        /// The host instead throws when a collector without a filter is iterated. Code that passes
        /// here can still fail in the host.
        /// </summary>
        private IEnumerable<Element> Items() => document.Elements.Where(e => filters.All(f => f(e))).OrderBy(e => e.Id.Value).ToList();
        public IList<Element> ToElements() => Items().ToList();
        public ICollection<ElementId> ToElementIds() => Items().Select(e => e.Id).ToList();
        public Element FirstElement() => Items().FirstOrDefault();
        public ElementId FirstElementId() => Items().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Items().Count();
        public IEnumerator<Element> GetElementIterator() => Items().GetEnumerator();
        public IEnumerator<Element> GetEnumerator() => Items().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract class ElementFilter : IDisposable
    {
        public abstract bool PassesFilter(Element element);
        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is { } e && PassesFilter(e);
        public void Dispose() { }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId categoryId; private readonly bool inverted;
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) { this.categoryId = categoryId; this.inverted = inverted; }
        public override bool PassesFilter(Element element) => (element.Category?.Id == categoryId) != inverted;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> ids; private readonly bool inverted;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) { ids = categories.Select(c => new ElementId(c)).ToHashSet(); this.inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { ids = categoryIds.ToHashSet(); }
        public override bool PassesFilter(Element element) => (element.Category is not null && ids.Contains(element.Category.Id)) != inverted;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type; private readonly bool inverted;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { this.type = type; this.inverted = inverted; }
        public override bool PassesFilter(Element element) => type.IsInstanceOfType(element) != inverted;
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool inverted;
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { this.inverted = inverted; }
        public override bool PassesFilter(Element element) => (element is ElementType) != inverted;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { filters = new() { a, b }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
        public override bool PassesFilter(Element element) => filters.Any(f => f.PassesFilter(element));
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { filters = new() { a, b }; }
        public LogicalAndFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
        public override bool PassesFilter(Element element) => filters.All(f => f.PassesFilter(element));
    }

    public class ExclusionFilter : ElementFilter
    {
        private readonly HashSet<ElementId> ids;
        public ExclusionFilter(ICollection<ElementId> ids) { this.ids = ids.ToHashSet(); }
        public override bool PassesFilter(Element element) => !ids.Contains(element.Id);
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline; private readonly bool inverted;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) { this.outline = outline; this.inverted = inverted; }
        public override bool PassesFilter(Element element)
        {
            var box = element.get_BoundingBox(null);
            bool hit = box is not null && box.Min.X <= outline.MaximumPoint.X && box.Max.X >= outline.MinimumPoint.X
                && box.Min.Y <= outline.MaximumPoint.Y && box.Max.Y >= outline.MinimumPoint.Y
                && box.Min.Z <= outline.MaximumPoint.Z && box.Max.Z >= outline.MinimumPoint.Z;
            return hit != inverted;
        }
    }

    public class BoundingBoxIsInsideFilter : ElementFilter
    {
        private readonly Outline outline;
        public BoundingBoxIsInsideFilter(Outline outline) { this.outline = outline; }
        public override bool PassesFilter(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box is not null && outline.Contains(box.Min, 0) && outline.Contains(box.Max, 0);
        }
    }

    public class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> rules;
        public ElementParameterFilter(FilterRule rule) { rules = new() { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) { this.rules = rules.ToList(); }
        public IList<FilterRule> GetRules() => rules.ToList();
        public override bool PassesFilter(Element element) => rules.All(r => r.Passes(element));
    }
}

namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    /// <summary>
    /// Stand-in for the host's WorksharingUtils. The stand-in host has one user and no central
    /// model, so an element of a workshared document is the current user's and nobody else's.
    /// </summary>
    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) =>
            document.IsWorkshared && document.GetElement(elementId) is not null ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.NotOwned;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Stands in for the host's document version: its save count and saved-state id.</summary>
    public sealed class DocumentVersion
    {
        public DocumentVersion(int numberOfSaves, System.Guid versionGuid) { NumberOfSaves = numberOfSaves; VersionGUID = versionGuid; }
        public int NumberOfSaves { get; }
        public System.Guid VersionGUID { get; }
    }
}
