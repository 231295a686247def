/*
 * Holds an entry's fixed id, label and catalog text, along with an inclusion flag and a scale
 * factor that notify listeners when they change; Percentage is a whole-number view over that same
 * multiplier.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UIToolbars.Scenes;

public class LumInfo : INotifyPropertyChanged
{
    private bool isIncluded;

    public Guid Id { get; init; }

    public string Label { get; init; }

    public string Catalog { get; init; }

    public string Quantity { get; set; }

    public bool IsIncluded
    {
        get => isIncluded;
        set => SetProperty(ref isIncluded, value);
    }

    private float multiplier = 1.0f;
    public float Multiplier
    {
        get => multiplier;
        set => SetProperty(ref multiplier, value);
    }

    public int Percentage
    {
        // The cast truncates toward zero, so a multiplier of 0.555 reads back as 55.
        get => (int)(multiplier * 100f);
        // Divides by 100 and clamps the multiplier to 0..100, so 150 becomes 1.5 and -20 becomes
        // 0; the event raised is for Multiplier, not Percentage.
        set => Multiplier = Math.Clamp(value / 100f, 0f, 100f);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if(EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
