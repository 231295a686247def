/*
 * Holds a grid entry's fixed id, name and detail, along with floor and room text and an active
 * flag. Changes to the flag are reported through PropertyChanged so a bound view can follow them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UIToolbars.Scenes;

public class GridInfo : INotifyPropertyChanged
{
    private bool isActive;

    public Guid Id { get; init; }

    public string Name { get; init; }
    
    public string Detail { get; init; }

    public string FloorName { get; set; }

    public string RoomName { get; set; }

    public bool IsActive
    {
        get => isActive;
        // Only IsActive raises PropertyChanged; FloorName and RoomName can be reassigned without
        // notifying listeners.
        set => SetProperty(ref isActive, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Assigning the value already held returns false and raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
