using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Services;

/// <summary>
/// The Project page's settings rows of a document (the project row, scene rows, view rows), kept in the add-in's
/// storage on the project information (<see cref="DocumentStorage.StoreElementSettings"/>). One repository per
/// document; a write outside a transaction is kept for the session only.
/// </summary>
public sealed class ProjectSettingRepository
{
    private const string ProjectRowKey = "project";
    private static readonly ConditionalWeakTable<Document, ProjectSettingRepository> Repositories = new();

    private readonly Document _doc;
    private readonly Dictionary<string, string> _stored;

    private ProjectSettingRepository(Document doc)
    {
        _doc = doc;
        _stored = doc.ProjectInformation is { } info
            ? DocumentStorage.RetrieveElementSettings(info)
            : new Dictionary<string, string>();
    }

    /// <summary>Category of the scene rows.</summary>
    public string SceneCategoryId => "Scene";

    /// <summary>Category of the view rows.</summary>
    public string ViewCategoryId => "View";

    /// <summary>The language switch values are read in.</summary>
    public string ValSwitch => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public static ProjectSettingRepository InitializeOrGet(Document doc) =>
        Repositories.GetValue(doc, d => new ProjectSettingRepository(d));

    /// <summary>
    /// Rows carry every value they were written with; a row of a category misses none of its category's values,
    /// so there is nothing to backfill beyond what <see cref="BackfillPhase"/> does.
    /// </summary>
    public void ForceUpdateParameters(Document doc)
    {
    }

    public ProjectSettingValue? Get(ElementId? id, SharedParam param) =>
        _stored.TryGetValue(Key(id, param.Name), out var text) ? new ProjectSettingValue(text) : null;

    public void SetGuid(ElementId? id, SharedParam param, Guid value) => Set(id, param.Name, value.ToString("D"));

    /// <summary>Gives the row an (empty) phase value beside <paramref name="param"/> when it has none yet.</summary>
    public void BackfillPhase(ElementId? id, SharedParam param, string value, long? phaseId)
    {
        var key = Key(id, param.Name + ".Phase");
        if (!_stored.ContainsKey(key))
            Set(id, param.Name + ".Phase", phaseId?.ToString(CultureInfo.InvariantCulture) ?? value);
    }

    /// <summary>The scenes' visibility stored on the view: -1 visible from the start, 0 or more a phase index.</summary>
    public Dictionary<Guid, int> GetSceneVisibilityMap(View view)
    {
        var map = new Dictionary<Guid, int>();
        foreach (var (key, text) in DocumentStorage.RetrieveElementSettings(view))
        {
            const string prefix = "SceneVisibility.";
            if (key.StartsWith(prefix, StringComparison.Ordinal)
                && Guid.TryParse(key.Substring(prefix.Length), out var scene)
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var status))
                map[scene] = status;
        }
        return map;
    }

    /// <summary>The rows of a category.</summary>
    public IReadOnlyList<ProjectSettingRow> GetData(string categoryId)
    {
        var rows = new Dictionary<string, ProjectSettingRow>();
        foreach (var (key, text) in _stored)
        {
            var slash = key.IndexOf('/');
            if (slash <= 0 || key.Substring(slash + 1) != "Category" || text != categoryId) continue;
            var rowKey = key.Substring(0, slash);
            var id = rowKey == ProjectRowKey ? null : long.Parse(rowKey, CultureInfo.InvariantCulture).ToElementId();
            rows[rowKey] = new ProjectSettingRow(id, categoryId);
        }
        foreach (var (key, text) in _stored)
        {
            var slash = key.IndexOf('/');
            if (slash > 0 && rows.TryGetValue(key.Substring(0, slash), out var row))
                row.Values[key.Substring(slash + 1)] = text;
        }
        return rows.Values.ToList();
    }

    /// <summary>The row's value read as <typeparamref name="T"/>; null when the row has none.</summary>
    public T? GetMbr<T>(ElementId? id, SharedParam param) where T : StateMbr, new()
    {
        if (!_stored.TryGetValue(Key(id, param.Name), out var text)) return null;
        var value = new T();
        value.Read(text);
        return value;
    }

    private void Set(ElementId? id, string name, string text)
    {
        _stored[Key(id, name)] = text;
        if (_doc.ProjectInformation is { } info)
            DocumentStorage.StoreElementSettings(info, _stored);
    }

    private static string Key(ElementId? id, string name) =>
        (id is null ? ProjectRowKey : id.GetRevitIdValue().ToString(CultureInfo.InvariantCulture)) + "/" + name;
}
