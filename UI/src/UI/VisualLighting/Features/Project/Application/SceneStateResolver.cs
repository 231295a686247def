using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UI.VisualLighting.Common.Items;
using VisualRevitAddin.Core.Warp;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>Turns the scenes read from a document into the page's checkable scene list.</summary>
    public static class SceneStateResolver
    {
        /// <summary>
        /// One item per scene (id, name; the flag read with it is its stored visibility), in the
        /// order read. The scene named like the model's own lighting ("Revit") is the Revit scene
        /// and is checked by <paramref name="revitVisible"/>; every other scene is checked when its
        /// name is among <paramref name="visibleSceneNames"/> (case ignored; without that set, by
        /// its stored visibility). The checks are set without calling <paramref name="onChanged"/>,
        /// which is called for the user's later changes.
        /// </summary>
        public static ObservableCollection<SceneCheckItem> ApplyToSceneItems(
            IEnumerable<(Guid Id, string Name, bool Visible)>? scenes,
            ISet<string>? visibleSceneNames,
            bool revitVisible,
            Action<SceneCheckItem> onChanged)
        {
            var visible = visibleSceneNames == null
                ? null
                : new HashSet<string>(visibleSceneNames, StringComparer.OrdinalIgnoreCase);
            var items = new ObservableCollection<SceneCheckItem>();
            foreach (var (id, name, storedVisible) in scenes ?? Enumerable.Empty<(Guid, string, bool)>())
            {
                bool isRevit = string.Equals(name?.Trim(), LuminaireDefinitionRules.RevitSceneName, StringComparison.OrdinalIgnoreCase);
                var item = new SceneCheckItem(id, name ?? string.Empty, isRevit, onChanged);
                bool selected = isRevit ? revitVisible : visible?.Contains(name ?? string.Empty) ?? storedVisible;
                item.SetSelectedSilently(selected);
                items.Add(item);
            }
            return items;
        }
    }
}
