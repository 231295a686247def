/*
 * Holds a scene's fixed id with a name and an active flag, both of which raise PropertyChanged
 * when assigned a different value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UIToolbars.Scenes;

public class SceneInfo : INotifyPropertyChanged
{
    /// <summary>
    /// Starts empty rather than null, so Name yields a string before its first assignment.
    /// </summary>
    private string name = string.Empty;
    private bool isActive;

    public Guid Id { get; init; }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName fills propertyName with the calling property, so Name and IsActive
        // raise events under their own names.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
