/*
 * Collects category and element show/hide requests from any thread and applies them when the host
 * calls Execute on its API thread. Execute drains both queues under the shared lock, resolves one
 * view (TargetView, else the active view) and applies every drained request in a single
 * transaction. When no view with a document is found, the drained requests are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Writes queued category and type show/hide commands to <see cref="TargetView"/> (the active view when
/// none is set) in one transaction, on the host's thread when its external event is raised.
/// </summary>
public sealed class VisibilityExternalEventHandler : IExternalEventHandler
{
    private readonly object _gate = new();
    private readonly List<VisibilityOp> _categoryOps = new();
    private readonly List<VisibilityCommandItem> _commands = new();

    public View TargetView { get; set; }

    public void EnqueueCategoryCommands(IEnumerable<VisibilityOp> ops)
    {
        lock (_gate) _categoryOps.AddRange(ops);
    }

    public void EnqueueVisibilityCommands(IEnumerable<VisibilityCommandItem> commands)
    {
        lock (_gate) _commands.AddRange(commands);
    }

    public void Execute(UIApplication app)
    {
        VisibilityOp[] ops;
        VisibilityCommandItem[] commands;
        // Copying then clearing under the lock empties both queues at once, so the host calls
        // below run outside the lock and a request is never applied twice.
        lock (_gate)
        {
            ops = _categoryOps.ToArray();
            commands = _commands.ToArray();
            _categoryOps.Clear();
            _commands.Clear();
        }

        var view = TargetView ?? app.ActiveUIDocument?.ActiveView;
        if (view?.Document == null || (ops.Length == 0 && commands.Length == 0))
            return;

        var document = view.Document;
        using var transaction = new Transaction(document, "Visibility");
        transaction.Start();
        // Category ops run first, so a later command for the same category or its elements has the
        // final say within the transaction.
        foreach (var op in ops)
            SetCategoryHidden(view, (long)op.Category, !op.Visible);

        foreach (var command in commands)
        {
            // An instance id wins over a type id, and only with neither is the whole category
            // switched; hiding is the negation of Visible.
            if (command.InstanceIdLong is long instanceId)
                SetElementsHidden(view, new[] { new ElementId(instanceId) }, !command.Visible);
            else if (command.TypeIdLong is long typeId)
                SetElementsHidden(view, InstancesOfType(document, typeId), !command.Visible);
            else
                SetCategoryHidden(view, command.CategoryIdLong, !command.Visible);
        }
        transaction.Commit();
    }

    public string GetName() => "Visibility";

    private static void SetCategoryHidden(View view, long categoryId, bool hide)
    {
        var id = new ElementId(categoryId);
        // Categories this view cannot hide are skipped silently.
        if (view.CanCategoryBeHidden(id))
            view.SetCategoryHidden(id, hide);
    }

    private static void SetElementsHidden(View view, ICollection<ElementId> ids, bool hide)
    {
        if (ids.Count == 0) return;
        if (hide) view.HideElements(ids);
        else view.UnhideElements(ids);
    }

    /// <summary>
    /// Matches by type id across the whole document, not only the view; for example, typeId 42
    /// collects every placed element whose type id is 42.
    /// </summary>
    private static List<ElementId> InstancesOfType(Document document, long typeId) =>
        new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .Where(e => e.GetTypeId() is { } t && t.Value == typeId)
            .Select(e => e.Id)
            .ToList();
}
