using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The scene picker of the project page: the scenes with their check state.</summary>
public sealed class SceneSelectionViewModel : ObservableObject
{
    public ObservableCollection<SceneSelectionItem> Scenes { get; } = new();
}

/// <summary>One scene of the picker: its designer id and name, its check (three-state), and the host-side owner.</summary>
public sealed partial class SceneSelectionItem : ObservableObject
{
    public SceneSelectionItem(Guid id, string name, int? revitApiOwnerId = null)
    {
        Id = id;
        Name = name;
        RevitApiOwnerId = revitApiOwnerId;
    }

    public Guid Id { get; }

    public string Name { get; }

    /// <summary>The host object that owns the scene's view settings, when there is one.</summary>
    public int? RevitApiOwnerId { get; }

    [ObservableProperty]
    private bool? _isChecked;
}
