// Stand-in for the CAD host's API: the application objects (Autodesk.Revit.ApplicationServices, Autodesk.Revit.UI),
// their events (Autodesk.Revit.DB.Events, Autodesk.Revit.UI.Events), the add-in attributes and interfaces,
// the external events and task dialogs. The host's own part is done by whoever makes the UIControlledApplication
// (the example or a test): it opens documents, raises events and runs external events pending on Idling.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }
    public enum JournalingMode { UsingCommandData, NoCommandData }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption option) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class JournalingAttribute : Attribute { public JournalingAttribute(JournalingMode mode) { } }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
        public bool Cancellable { get; init; } = true;
        public bool IsCancelled() => cancelled;
        private bool cancelled;
        /// <summary>
        /// Cancel on an event that is not cancellable quietly does nothing in this stub, unlike
        /// Revit, which throws an InvalidOperationException.
        /// </summary>
        public void Cancel() { if (Cancellable) cancelled = true; }
    }
    public class RevitAPIPostEventArgs : RevitAPIEventArgs { public RevitAPIEventStatus Status { get; init; } = RevitAPIEventStatus.Succeeded; }
    public enum RevitAPIEventStatus { Succeeded, Failed, Cancelled }

    public class DocumentOpenedEventArgs : RevitAPIPostEventArgs { public DocumentOpenedEventArgs(Document document) { Document = document; } public Document Document { get; } }
    public class DocumentClosingEventArgs : RevitAPIPreEventArgs { public DocumentClosingEventArgs(Document document) { Document = document; } public Document Document { get; } public int DocumentId => Document.GetHashCode(); }
    public class DocumentClosedEventArgs : RevitAPIPostEventArgs { public int DocumentId { get; init; } }
    /// <summary>
    /// IsSavingAsCentralFile is always false in this stub, whatever the save, while Revit reports
    /// whether a central model is being saved.
    /// </summary>
    public class DocumentSavingAsEventArgs : RevitAPIPreEventArgs { public DocumentSavingAsEventArgs(Document document, string pathName) { Document = document; PathName = pathName; } public Document Document { get; } public string PathName { get; } public bool IsSavingAsCentralFile => false; }
    public class DocumentSavingEventArgs : RevitAPIPreEventArgs { public DocumentSavingEventArgs(Document document) { Document = document; } public Document Document { get; } }
    public class DocumentCreatedEventArgs : RevitAPIPostEventArgs { public DocumentCreatedEventArgs(Document document) { Document = document; } public Document Document { get; } }

    public class DocumentChangedEventArgs : RevitAPIPostEventArgs
    {
        private readonly Document document; private readonly ICollection<ElementId> added, modified, deleted; private readonly IList<string> transactions;
        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, IList<string> transactionNames = null)
        { this.document = document; this.added = added; this.modified = modified; this.deleted = deleted; transactions = transactionNames ?? new List<string>(); }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added;
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => added.Where(id => filter.PassesFilter(document, id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds() => modified;
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => modified.Where(id => filter.PassesFilter(document, id)).ToList();
        public ICollection<ElementId> GetDeletedElementIds() => deleted;
        public IList<string> GetTransactionNames() => transactions;
        /// <summary>
        /// Always TransactionCommitted in this stub, whatever produced the change, while Revit also
        /// reports undo, redo and rollback.
        /// </summary>
        public UndoOperation Operation => UndoOperation.TransactionCommitted;
    }
    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone, TransactionRolledBack, TransactionGroupRolledBack }

    public class FailuresProcessingEventArgs : RevitAPIPreEventArgs
    {
        private readonly FailuresAccessor accessor;
        public FailuresProcessingEventArgs(FailuresAccessor accessor) { this.accessor = accessor; }
        public FailuresAccessor GetFailuresAccessor() => accessor;
        public FailureProcessingResult ProcessingResult { get; private set; } = FailureProcessingResult.Continue;
        public FailureProcessingResult GetProcessingResult() => ProcessingResult;
        public void SetProcessingResult(FailureProcessingResult result) => ProcessingResult = result;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { English_USA, German, French, Unknown }

    /// <summary>The host application: its version, options and document events.</summary>
    public class Application
    {
        /// <summary>
        /// These version values are settable defaults in this stub; in Revit they are read-only and
        /// report the running host.
        /// </summary>
        public string VersionNumber { get; set; } = "2025";
        public string VersionName { get; set; } = "Autodesk Revit 2025";
        public string VersionBuild { get; set; } = "25.0.0.0";
        public string SubVersionNumber { get; set; } = "2025.0";
        public string Username { get; set; } = Environment.UserName;
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public string SharedParametersFilename { get; set; } = "";
        public string FamilyTemplatePath { get; set; } = "";
        public string CurrentUsersDataFolderPath { get; set; } = Path.GetTempPath();
        /// <summary>
        /// Always true in this stub, whereas Revit reports whether the application object is still
        /// usable.
        /// </summary>
        public bool IsValidObject => true;
        public List<Document> DocumentList { get; } = new();
        public Document[] Documents => DocumentList.ToArray();
        public Creation.Application Create { get; } = new();

        public DefinitionFile OpenSharedParameterFile()
            => string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new Exceptions.FileNotFoundException("The family template does not exist: " + templateFileName);
            var d = new Document(Path.GetFileNameWithoutExtension(templateFileName), true) { Application = this };
            return d;
        }

        /// <summary>
        /// This stub reads no file and accepts any path, raising only DocumentOpened; Revit loads
        /// the file, raises DocumentOpening first and throws when the file does not exist.
        /// </summary>
        public Document OpenDocumentFile(string fileName)
        {
            var d = new Document(Path.GetFileNameWithoutExtension(fileName)) { PathName = fileName, Application = this };
            DocumentList.Add(d);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d));
            return d;
        }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>Raises the document events (the host's part, done by the stand-in's caller).</summary>
        public void RaiseDocumentOpened(Document d) { if (!DocumentList.Contains(d)) DocumentList.Add(d); d.Application ??= this; DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d)); }
        public bool RaiseDocumentClosing(Document d) { var e = new DocumentClosingEventArgs(d); DocumentClosing?.Invoke(this, e); if (e.IsCancelled()) return false; DocumentList.Remove(d); DocumentClosed?.Invoke(this, new DocumentClosedEventArgs { DocumentId = d.GetHashCode() }); return true; }
        public void RaiseDocumentChanged(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
        public void RaiseDocumentSavingAs(DocumentSavingAsEventArgs e) => DocumentSavingAs?.Invoke(this, e);
        public void RaiseFailuresProcessing(FailuresProcessingEventArgs e) => FailuresProcessing?.Invoke(this, e);
    }

    public class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber => Application.VersionNumber;
        public string VersionName => Application.VersionName;
        public LanguageType Language => Application.Language;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => Application.DocumentOpened += value; remove => Application.DocumentOpened -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => Application.DocumentClosing += value; remove => Application.DocumentClosing -= value; }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add => Application.DocumentClosed += value; remove => Application.DocumentClosed -= value; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => Application.DocumentChanged += value; remove => Application.DocumentChanged -= value; }
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs { add => Application.DocumentSavingAs += value; remove => Application.DocumentSavingAs -= value; }
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated { add => Application.DocumentCreated += value; remove => Application.DocumentCreated -= value; }
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing { add => Application.FailuresProcessing += value; remove => Application.FailuresProcessing -= value; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Makes the application-level objects: bindings and sets.</summary>
    public class Application
    {
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new(categories);
        public TypeBinding NewTypeBinding(CategorySet categories) => new(categories);
        public CategorySet NewCategorySet() => new();
        public XYZ NewXYZ(double x, double y, double z) => new(x, y, z);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : RevitAPIEventArgs { public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true; public bool RaiseWithoutDelay { get; private set; } }
    public class ViewActivatedEventArgs : RevitAPIEventArgs
    {
        public ViewActivatedEventArgs(Document document, View previous, View current) { Document = document; PreviousActiveView = previous; CurrentActiveView = current; }
        public Document Document { get; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }
    public class ViewActivatingEventArgs : RevitAPIPreEventArgs { public Document Document { get; init; } public View NewActiveView { get; init; } }
    public class ApplicationClosingEventArgs : RevitAPIPreEventArgs { }
    /// <summary>
    /// OverrideResult stores nothing and always returns true in this stub, whereas in Revit it sets
    /// the result the dialog is dismissed with.
    /// </summary>
    public class DialogBoxShowingEventArgs : RevitAPIPreEventArgs { public string DialogId { get; init; } = ""; public bool OverrideResult(int result) => true; }
    public class SelectionChangedEventArgs : RevitAPIEventArgs { public Document GetDocument() => Document; public Document Document { get; init; } public ISet<ElementId> GetSelectedElements() => Selected; public ISet<ElementId> Selected { get; init; } = new HashSet<ElementId>(); }
}
