/*
 * Holds one scene's tree state: identity, its luminaire list, an expand flag, a count label and a
 * nullable check state. CheckState changes are reported to the owner through the optional
 * callback, except through SetCheckStateSilently, which still raises PropertyChanged but skips the
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Models;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>
    /// Tree node representing a scene.
    /// Owns its filtered luminaire collection and a three-state check.
    /// </summary>
    public sealed partial class SceneNode : ObservableObject
    {
        public SceneNode(
            Guid id, string name, bool isRevitScene,
            IEnumerable<LuminaireDefNode> luminaires,
            Action<SceneNode>? onChanged = null)
        {
            Id = id;
            Name = name;
            IsRevitScene = isRevitScene;
            Luminaires = new ObservableCollection<LuminaireDefNode>(luminaires);
            // FilteredLuminaires starts as the same collection instance as Luminaires, so until it
            // is replaced, edits to one show in the other.
            _filteredLuminaires = Luminaires;
            _luminaireCountLabel = FormatCount(Luminaires.Count);
            _onChanged = onChanged;
        }

        /// <summary>Sets CheckState without invoking the change callback.</summary>
        public void SetCheckStateSilently(bool? value)
        {
            // The scope gets a getter and setter for _suppressCheckState, which
            // OnCheckStateChanged reads to skip the callback.
            using var _ = SuppressScope.Begin(() => _suppressCheckState, v => _suppressCheckState = v);
            CheckState = value;
        }

        public Guid Id { get; }

        public string Name { get; }

        public bool IsRevitScene { get; }

        public ObservableCollection<LuminaireDefNode> Luminaires { get; }

        private readonly Action<SceneNode>? _onChanged;

        private bool _suppressCheckState;

        [ObservableProperty]
        private ObservableCollection<LuminaireDefNode> _filteredLuminaires;

        [ObservableProperty]
        private bool? _checkState = true;

        [ObservableProperty]
        private bool _isExpanded = true;

        [ObservableProperty]
        private string _luminaireCountLabel = string.Empty;

        // Invoked when CheckState changes.
        partial void OnCheckStateChanged(bool? value)
        {
            // The generated setter calls this only when the value differs, so assigning the
            // current value never reaches the callback.
            if (_suppressCheckState) return;
            _onChanged?.Invoke(this);
        }

        /// <summary>
        /// For example, 1 gives "1 luminaire" and 0 gives "0 luminaires".
        /// </summary>
        private static string FormatCount(int n)
            => n == 1 ? "1 luminaire" : $"{n} luminaires";
    }
}
