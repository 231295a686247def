using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Common.Items
{
    /// <summary>
    /// A scene with a check box in the scene lists of the project and export pages. A user's
    /// check change is handed to the owner's callback.
    /// </summary>
    public sealed partial class SceneCheckItem : ObservableObject
    {
        /// <summary>A scene listed by name (the project page's scene categories).</summary>
        public SceneCheckItem(string name, bool isSelected)
        {
            Name = name;
            _isSelected = isSelected;
        }

        /// <summary>A scene of the designer document, by id; starts unchecked.</summary>
        public SceneCheckItem(Guid id, string name, bool isRevitScene, Action<SceneCheckItem> onChanged)
        {
            Id = id;
            Name = name;
            IsRevitScene = isRevitScene;
            _onChanged = onChanged;
        }

        public Guid Id { get; }

        public string Name { get; }

        public bool IsRevitScene { get; }

        private readonly Action<SceneCheckItem> _onChanged;

        [ObservableProperty]
        private bool _isSelected;

        partial void OnIsSelectedChanged(bool value)
        {
            if (!_silent)
                _onChanged?.Invoke(this);
        }
    }
}
