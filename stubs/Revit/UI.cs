// Stand-in for the CAD host's API (Autodesk.Revit.UI, Autodesk.Revit.UI.Selection, Autodesk.Windows): the UI
// application and documents, ribbon items, external commands and events, selection and task dialogs.
// There is no window: external events wait in a queue until the host's idle loop (RaiseIdling) runs them,
// task dialogs answer with their default, and ribbon items are plain objects.
using System.Collections;
using System.Windows.Input;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> items = new();
        public void Insert(Element e) => items.Add(e);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public View View => Application.ActiveUIDocument?.ActiveView;
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    /// <summary>The running host as the add-in sees it: the active document, idling and view events, the external event queue.</summary>
    public class UIApplication
    {
        private readonly Queue<ExternalEvent> pending = new();

        public UIApplication(Application application)
        {
            Application = application;
            Nice3point.Revit.Toolkit.Context.UiApplication = this;
        }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
        /// <summary>
        /// Always true in this stub, whereas in Revit this property becomes false once the object
        /// is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
        public Autodesk.Windows.RibbonControl Ribbon { get; } = new();

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing;
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Makes a document the active one (the host's part: the user opened or switched to it).</summary>
        public UIDocument OpenAndActivate(Document document)
        {
            document.Application ??= Application;
            var isNew = !Application.DocumentList.Contains(document);
            if (isNew) Application.RaiseDocumentOpened(document);
            var previous = ActiveUIDocument?.ActiveView;
            ActiveUIDocument = new UIDocument(this, document);
            if (document.ActiveView is not null) ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document, previous, document.ActiveView));
            return ActiveUIDocument;
        }

        public UIDocument OpenAndActivateDocument(string path) => OpenAndActivate(Application.OpenDocumentFile(path));

        /// <summary>Switches the active view (the host's part).</summary>
        public void ActivateView(View view)
        {
            var previous = ActiveUIDocument?.ActiveView;
            view.Document.ActiveView = view;
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(view.Document, previous, view));
        }

        /// <summary>One idle tick of the host: raises Idling, then runs the external events raised so far.</summary>
        public void RaiseIdling()
        {
            Idling?.Invoke(this, new IdlingEventArgs());
            RunPendingExternalEvents();
        }

        public void RunPendingExternalEvents()
        {
            int count;
            lock (pending) count = pending.Count;
            for (int i = 0; i < count; i++)
            {
                ExternalEvent e;
                lock (pending) { if (pending.Count == 0) return; e = pending.Dequeue(); }
                e.Run(this);
            }
        }

        public void RaiseApplicationClosing() => ApplicationClosing?.Invoke(this, new ApplicationClosingEventArgs());

        internal ExternalEventRequest Enqueue(ExternalEvent e)
        {
            lock (pending)
            {
                if (pending.Contains(e)) return ExternalEventRequest.Pending;
                pending.Enqueue(e);
                return ExternalEventRequest.Accepted;
            }
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => Ribbon.CreatePanel(tabName, panelName);
        public void CreateRibbonTab(string tabName) => Ribbon.CreateTab(tabName);
        public List<RibbonPanel> GetRibbonPanels(string tabName) => Ribbon.PanelsOf(tabName);

        /// <summary>
        /// Does nothing in this stub, whereas Revit queues the command to run after the current API
        /// call returns.
        /// </summary>
        public void PostCommand(RevitCommandId commandId) { }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new(command.ToString());
    }

    public enum PostableCommand { Default3DView, CloseHiddenWindows }
    public class RevitCommandId { internal RevitCommandId(string name) { Name = name; } public string Name { get; } public static RevitCommandId LookupCommandId(string name) => new(name); }

    /// <summary>What the host hands an add-in at start-up: ribbon, events and the application.</summary>
    public class UIControlledApplication
    {
        public UIControlledApplication(UIApplication uiApplication)
        {
            UIApplication = uiApplication;
            ControlledApplication = new ControlledApplication(uiApplication.Application);
        }
        internal UIApplication UIApplication { get; }
        public ControlledApplication ControlledApplication { get; }
        public IntPtr MainWindowHandle => UIApplication.MainWindowHandle;
        public event EventHandler<IdlingEventArgs> Idling { add => UIApplication.Idling += value; remove => UIApplication.Idling -= value; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => UIApplication.ViewActivated += value; remove => UIApplication.ViewActivated -= value; }
        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing { add => UIApplication.ApplicationClosing += value; remove => UIApplication.ApplicationClosing -= value; }
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged { add => UIApplication.SelectionChanged += value; remove => UIApplication.SelectionChanged -= value; }
        public void CreateRibbonTab(string tabName) => UIApplication.CreateRibbonTab(tabName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => UIApplication.CreateRibbonPanel(tabName, panelName);
        public RibbonPanel CreateRibbonPanel(string panelName) => UIApplication.CreateRibbonPanel("Add-Ins", panelName);
        public List<RibbonPanel> GetRibbonPanels(string tabName) => UIApplication.GetRibbonPanels(tabName);
    }

    public class UIDocument
    {
        internal UIDocument(UIApplication application, Document document) { Application = application; Document = document; Selection = new Selection.Selection(document); }
        public UIApplication Application { get; }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Application.ActivateView(value); }
        public View ActiveGraphicalView => Document.ActiveView;
        public void RefreshActiveView() => RefreshCount++;
        /// <summary>How often the view was asked to redraw (the stand-in has nothing to draw).</summary>
        public int RefreshCount { get; private set; }
        /// <summary>
        /// Both overloads do nothing in this stub, whereas Revit zooms the active view to show the
        /// given element or elements.
        /// </summary>
        public void ShowElements(ElementId id) { }
        public void ShowElements(ICollection<ElementId> ids) { }
        /// <summary>
        /// Gives at most the active view in this stub, whereas Revit gives every open view window
        /// of the document.
        /// </summary>
        public IList<UIView> GetOpenUIViews() => Document.Elements.OfType<View>().Where(v => v == Document.ActiveView).Select(v => new UIView(v)).ToList();
        public bool SaveAndClose() => Document.Close(true);
    }

    public class UIView
    {
        internal UIView(View view) { ViewId = view.Id; }
        public ElementId ViewId { get; }
        /// <summary>
        /// ZoomToFit, ZoomAndCenterRectangle and Close do nothing in this stub, and GetZoomCorners
        /// gives two zero points, whereas in Revit they act on or report the real view window.
        /// </summary>
        public void ZoomToFit() { }
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) { }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { XYZ.Zero, XYZ.Zero };
        public void Close() { }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Work handed to the host to run on its thread at its next idle tick.</summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        public bool IsPending { get; private set; }
        public ExternalEventRequest Raise()
        {
            var app = Nice3point.Revit.Toolkit.Context.UiApplication;
            if (app is null) return ExternalEventRequest.Denied;
            var r = app.Enqueue(this);
            IsPending = true;
            return r;
        }
        internal void Run(UIApplication app) { IsPending = false; handler.Execute(app); }
        /// <summary>
        /// Does nothing in this stub, whereas in Revit Dispose releases the external event.
        /// </summary>
        public void Dispose() { }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    [Flags] public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    /// <summary>A task dialog with no window: Show answers with the default result and records what was shown.</summary>
    public class TaskDialog
    {
        /// <summary>Every dialog shown so far (title and main text), for whoever plays the host.</summary>
        public static List<string> Shown { get; } = new();
        /// <summary>The answer the stand-in gives (the host's user); Cancel or Close unless set.</summary>
        public static TaskDialogResult NextResult { get; set; } = TaskDialogResult.None;
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string FooterText { get; set; } = "";
        public string ExpandedContent { get; set; } = "";
        public string VerificationText { get; set; } = "";
        public bool AllowCancellation { get; set; } = true;
        public bool TitleAutoPrefix { get; set; } = true;
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;
        private readonly List<TaskDialogCommandLinkId> links = new();
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => links.Add(id);
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) => links.Add(id);
        /// <summary>
        /// Always false in this stub, whereas Revit reports whether the user ticked the
        /// verification box.
        /// </summary>
        public bool WasVerificationChecked() => false;
        public TaskDialogResult Show()
        {
            Shown.Add($"{Title}: {MainInstruction} {MainContent}".Trim());
            var r = NextResult != TaskDialogResult.None ? NextResult : DefaultButton != TaskDialogResult.None ? DefaultButton : CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel) ? TaskDialogResult.Cancel : TaskDialogResult.Close;
            NextResult = TaskDialogResult.None;
            return r;
        }
        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }

    // Ribbon items (the host's RibbonItem family).

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; } = "";
        public string LongDescription { get; set; } = "";
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public object ToolTipImage { get; set; }
    }

    public class ButtonData : RibbonItemData
    {
        public ButtonData(string name, string text) : base(name) { Text = text; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData { public PulldownButtonData(string name, string text) : base(name, text) { } }
    public class SplitButtonData : PulldownButtonData { public SplitButtonData(string name, string text) : base(name, text) { } }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name, string text) { Name = name; ItemText = text; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public object ToolTipImage { get; set; }
        public string LongDescription { get; set; } = "";
        public RibbonItemType ItemType { get; protected set; }
        /// <summary>
        /// Ignores the help in this stub, whereas Revit attaches it to the item as its F1 help.
        /// </summary>
        public void SetContextualHelp(ContextualHelp help) { }
    }

    public enum RibbonItemType { PushButton, PulldownButton, SplitButton, ToggleButton, RadioButtonGroup, ComboBox, TextBox }

    public class ContextualHelp { public ContextualHelp(ContextualHelpType type, string path) { } }
    public enum ContextualHelpType { None, Url, ChmFile, ContextId }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; ToolTip = data.ToolTip; LargeImage = data.LargeImage; Image = data.Image; ItemType = RibbonItemType.PushButton; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
        /// <summary>The host-side ribbon item drawn for this button.</summary>
        internal Autodesk.Windows.RibbonButton HostItem { get; set; }
    }

    public class PulldownButton : PushButton
    {
        private readonly List<PushButton> items = new();
        internal PulldownButton(PulldownButtonData data) : base(new PushButtonData(data.Name, data.Text, "", "")) { ItemType = RibbonItemType.PulldownButton; }
        public PushButton AddPushButton(PushButtonData data)
        {
            var b = new PushButton(data);
            b.HostItem = new Autodesk.Windows.RibbonButton { Id = $"CustomCtrl_%{Name}%{data.Name}", Text = data.Text, CommandHandler = new Autodesk.Windows.HostCommand(b) };
            items.Add(b);
            return b;
        }
        /// <summary>
        /// Does nothing in this stub, whereas Revit adds a separator line between the pulldown's
        /// items.
        /// </summary>
        public void AddSeparator() { }
        public IList<PushButton> GetItems() => items.ToList();
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data) { ItemType = RibbonItemType.SplitButton; }
        public PushButton CurrentButton { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new();
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        internal string Tab { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item = data switch
            {
                SplitButtonData s => new SplitButton(s),
                PulldownButtonData p => new PulldownButton(p),
                PushButtonData b => new PushButton(b),
                _ => throw new Exceptions.ArgumentException("This kind of ribbon item is not supported."),
            };
            if (item is PushButton pb) pb.HostItem = new Autodesk.Windows.RibbonButton { Id = $"CustomCtrl_%CustomCtrl_%{Tab}%{Name}%{data.Name}", Text = data.Text, CommandHandler = new Autodesk.Windows.HostCommand(pb) };
            items.Add(item);
            return item;
        }
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b) => new List<RibbonItem> { AddItem(a), AddItem(b) };
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) => new List<RibbonItem> { AddItem(a), AddItem(b), AddItem(c) };
        /// <summary>
        /// AddSeparator and AddSlideOut do nothing in this stub, whereas Revit adds a separator, or
        /// a slide-out area for the items added after it.
        /// </summary>
        public void AddSeparator() { }
        public void AddSlideOut() { }
        public IList<RibbonItem> GetItems() => items.ToList();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element element);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document document;
        private List<ElementId> selected = new();
        internal Selection(Document document) { this.document = document; }
        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => selected = ids.ToList();
        /// <summary>Picking needs a user; the stand-in's user cancels.</summary>
        public Reference PickObject(ObjectType type, string prompt = "") => throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
        public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt = "") => PickObject(type, prompt);
        /// <summary>
        /// Always throws in this stub because PickObject throws, so no list is ever returned,
        /// whereas Revit lets the user pick several objects and throws only when they cancel.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType type, string prompt = "") => PickObject(type, prompt) is { } r ? new List<Reference> { r } : new List<Reference>();
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter, string prompt = "") => PickObjects(type, prompt);
        /// <summary>
        /// Always throws in this stub, whereas Revit waits for the user to click a point and throws
        /// only when they cancel.
        /// </summary>
        public XYZ PickPoint(string prompt = "") => throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}

namespace Autodesk.Windows
{
    /// <summary>The host's ribbon as drawn: tabs of panels of items, each item with the command it runs.</summary>
    public class RibbonControl
    {
        private readonly Dictionary<string, List<Autodesk.Revit.UI.RibbonPanel>> tabs = new();
        public List<RibbonTab> Tabs => tabs.Keys.Select(k => new RibbonTab { Id = k, Title = k }).ToList();
        internal void CreateTab(string tab) { if (tabs.ContainsKey(tab)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with this name already exists."); tabs[tab] = new(); }
        internal Autodesk.Revit.UI.RibbonPanel CreatePanel(string tab, string name)
        {
            if (!tabs.TryGetValue(tab, out var panels)) { if (tab != "Add-Ins") throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist."); tabs[tab] = panels = new(); }
            var p = new Autodesk.Revit.UI.RibbonPanel(tab, name); panels.Add(p); return p;
        }
        internal List<Autodesk.Revit.UI.RibbonPanel> PanelsOf(string tab) => tabs.TryGetValue(tab, out var p) ? p.ToList() : new();
        /// <summary>The drawn item of a button, looked up by the button (the host keeps the two apart).</summary>
        public RibbonItem FindItem(Autodesk.Revit.UI.PushButton button) => button?.HostItem;
    }

    public class RibbonTab { public string Id { get; set; } public string Title { get; set; } }

    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonButton : RibbonCommandItem { }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon => Nice3point.Revit.Toolkit.Context.UiApplication?.Ribbon;
    }

    /// <summary>The command a ribbon button runs: the named external command class, with the active document.</summary>
    internal sealed class HostCommand : ICommand
    {
        private readonly Autodesk.Revit.UI.PushButton button;
        public HostCommand(Autodesk.Revit.UI.PushButton button) { this.button = button; }
        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => button.Enabled && Nice3point.Revit.Toolkit.Context.UiApplication?.ActiveUIDocument is not null;
        public void Execute(object parameter)
        {
            var app = Nice3point.Revit.Toolkit.Context.UiApplication;
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(button.ClassName)).FirstOrDefault(t => t is not null)
                ?? throw new InvalidOperationException("The command class " + button.ClassName + " is not loaded.");
            var command = (Autodesk.Revit.UI.IExternalCommand)Activator.CreateInstance(type);
            string message = "";
            command.Execute(new Autodesk.Revit.UI.ExternalCommandData(app), ref message, new Autodesk.Revit.UI.ElementSet());
        }
    }
}
