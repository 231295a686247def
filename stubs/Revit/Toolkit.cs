// Stand-in for the add-in toolkit Nice3point.Revit.Toolkit / Nice3point.Revit.Extensions: the command and
// external-event base classes, the static context of the running host, and the extension methods the add-in
// calls. External events run on the host's next idle tick (UIApplication.RaiseIdling), as in the host.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitExternalEvent = Autodesk.Revit.UI.ExternalEvent;

namespace Nice3point.Revit.Toolkit
{
    /// <summary>The running host: its UI application, active document and view.</summary>
    public static class Context
    {
        private static UIApplication uiApplication;
        public static UIApplication UiApplication { get => uiApplication; internal set => uiApplication = value; }
        public static Application Application => uiApplication?.Application;
        public static UIDocument ActiveUiDocument => uiApplication?.ActiveUIDocument;
        public static Document ActiveDocument => uiApplication?.ActiveUIDocument?.Document;
        public static View ActiveView => ActiveDocument?.ActiveView;
        public static View ActiveGraphicalView => ActiveView;
    }

    /// <summary>The host's API objects: the application and the active document.</summary>
    public static class RevitApiContext
    {
        public static Application Application => Context.Application;
        public static Document ActiveDocument => Context.ActiveDocument;
    }

    /// <summary>The same context under the toolkit's other name.</summary>
    public static class RevitContext
    {
        public static UIApplication UiApplication => Context.UiApplication;
        public static Application Application => Context.Application;
        public static UIDocument ActiveUiDocument => Context.ActiveUiDocument;
        public static Document ActiveDocument => Context.ActiveDocument;
        public static View ActiveView => Context.ActiveView;
    }
}

namespace Nice3point.Revit.Toolkit.External
{
    /// <summary>An external command written as one Execute method with the host's context at hand.</summary>
    public abstract class ExternalCommand : IExternalCommand
    {
        public UIApplication UiApplication { get; private set; }
        public Application Application => UiApplication?.Application;
        public UIDocument UiDocument => UiApplication?.ActiveUIDocument;
        public Document Document => UiDocument?.Document;
        public View ActiveView => Document?.ActiveView;
        public ExternalCommandData ExternalCommandData { get; private set; }
        public ElementSet ElementSet { get; private set; }
        public string ErrorMessage { get; set; } = "";
        public Result Result { get; set; } = Result.Succeeded;

        public abstract void Execute();

        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ExternalCommandData = commandData;
            UiApplication = commandData.Application;
            Toolkit.Context.UiApplication = commandData.Application;
            ElementSet = elements;
            try
            {
                Execute();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Result = Result.Cancelled;
            }
            message = ErrorMessage;
            return Result;
        }
    }

    /// <summary>An external application written as OnStartup/OnShutdown with the application at hand.</summary>
    public abstract class ExternalApplication : IExternalApplication
    {
        public UIControlledApplication Application { get; private set; }
        public Result Result { get; set; } = Result.Succeeded;
        public abstract void OnStartup();
        public virtual void OnShutdown() { }
        Result IExternalApplication.OnStartup(UIControlledApplication application) { Application = application; OnStartup(); return Result; }
        Result IExternalApplication.OnShutdown(UIControlledApplication application) { OnShutdown(); return Result.Succeeded; }
    }

    /// <summary>A handler that makes and holds its own external event: Raise queues Execute for the host's thread.</summary>
    public abstract class ExternalEventHandler : IExternalEventHandler
    {
        private readonly RevitExternalEvent externalEvent;
        protected ExternalEventHandler() { externalEvent = RevitExternalEvent.Create(this); }
        public abstract void Execute(UIApplication uiApplication);
        public virtual string GetName() => GetType().Name;
        public ExternalEventRequest Raise() => externalEvent.Raise();
    }

    /// <summary>An external event that runs the action it was made with.</summary>
    public class ExternalEvent : ExternalEventHandler
    {
        private readonly Action<UIApplication> action;
        public ExternalEvent(Action<UIApplication> action) { this.action = action; }
        public override void Execute(UIApplication uiApplication) => action(uiApplication);
    }

    /// <summary>An external event whose Raise returns a task for the value its function gives on the host's thread.</summary>
    public class AsyncRequestExternalEvent<T> : ExternalEventHandler
    {
        private readonly Func<UIApplication, T> function;
        private TaskCompletionSource<T> completion;
        public AsyncRequestExternalEvent(Func<UIApplication, T> function) { this.function = function; }
        public Task<T> RaiseAsync()
        {
            completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = completion.Task;
            if (Raise() is ExternalEventRequest.Denied or ExternalEventRequest.TimedOut) completion.TrySetException(new InvalidOperationException("The host refused the external event."));
            return task;
        }
        public override void Execute(UIApplication uiApplication)
        {
            var c = completion;
            try { c?.TrySetResult(function(uiApplication)); }
            catch (Exception ex) { c?.TrySetException(ex); }
        }
    }
}

namespace Nice3point.Revit.Toolkit.External.Handlers
{
    /// <summary>Runs the action passed to RaiseAsync on the host's thread and completes when it has run.</summary>
    public class AsyncEventHandler : ExternalEventHandler
    {
        private readonly Queue<(Action<UIApplication> action, TaskCompletionSource<bool> done)> work = new();
        public Task RaiseAsync(Action<UIApplication> action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (work) work.Enqueue((action, done));
            if (Raise() is ExternalEventRequest.Denied or ExternalEventRequest.TimedOut) done.TrySetException(new InvalidOperationException("The host refused the external event."));
            return done.Task;
        }
        public override void Execute(UIApplication uiApplication)
        {
            while (true)
            {
                (Action<UIApplication> action, TaskCompletionSource<bool> done) item;
                lock (work) { if (work.Count == 0) return; item = work.Dequeue(); }
                try { item.action(uiApplication); item.done.TrySetResult(true); }
                catch (Exception ex) { item.done.TrySetException(ex); }
            }
        }
    }

    /// <summary>Runs the function passed to RaiseAsync on the host's thread and completes with its value.</summary>
    public class AsyncEventHandler<T> : ExternalEventHandler
    {
        private readonly Queue<(Func<UIApplication, T> function, TaskCompletionSource<T> done)> work = new();
        public Task<T> RaiseAsync(Func<UIApplication, T> function)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (work) work.Enqueue((function, done));
            if (Raise() is ExternalEventRequest.Denied or ExternalEventRequest.TimedOut) done.TrySetException(new InvalidOperationException("The host refused the external event."));
            return done.Task;
        }
        public override void Execute(UIApplication uiApplication)
        {
            while (true)
            {
                (Func<UIApplication, T> function, TaskCompletionSource<T> done) item;
                lock (work) { if (work.Count == 0) return; item = work.Dequeue(); }
                try { item.done.TrySetResult(item.function(uiApplication)); }
                catch (Exception ex) { item.done.TrySetException(ex); }
            }
        }
    }

    /// <summary>Runs the action passed to Raise on the host's thread.</summary>
    public class ActionEventHandler : ExternalEventHandler
    {
        private Action<UIApplication> action;
        public void Raise(Action<UIApplication> action) { this.action = action; Raise(); }
        public override void Execute(UIApplication uiApplication) { var a = action; action = null; a?.Invoke(uiApplication); }
    }
}

namespace Nice3point.Revit.Extensions
{
    /// <summary>The toolkit's extension methods the add-in calls.</summary>
    public static class ElementExtensions
    {
        public static T Cast<T>(this Element element) where T : Element => (T)element;
        public static T ToElement<T>(this ElementId id, Document document) where T : Element => document.GetElement(id) as T;
        public static Element ToElement(this ElementId id, Document document) => document.GetElement(id);
        public static IList<Element> ToElements(this ICollection<ElementId> ids, Document document) => ids.Select(document.GetElement).Where(e => e is not null).ToList();
        public static bool CanBeDeleted(this ElementId id, Document document) => document.GetElement(id) is { } e && e is not ProjectInfo;
        public static Parameter FindParameter(this Element element, string name) => element.LookupParameter(name);
        public static Parameter FindParameter(this Element element, BuiltInParameter parameter) => element.get_Parameter(parameter);
        public static bool AsBool(this Parameter parameter) => parameter.AsInteger() == 1;
    }
}
