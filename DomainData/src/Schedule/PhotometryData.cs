/*
 * Describes one photometry file with its candela data, wattage and lumen total, and raises
 * PropertyChanged when IsActive changes.
 */
using DomainData.Calc;
using System.ComponentModel;
using System.IO;

namespace DomainData.Schedule;

public class PhotometryData
{
    private bool _isActive;

    public Guid Id { get; set; }
    /// <summary>
    /// These three start as random strings from Path.GetRandomFileName, so a new instance never has
    /// them empty.
    /// </summary>
    public string FileName { get; set; } = Path.GetRandomFileName();
    public string Catalog { get; set; } = Path.GetRandomFileName();
    public string Description { get; set; } = Path.GetRandomFileName();
    public string Distribution { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;

    private float wattage;
    /// <summary>
    /// The getter rounds to one decimal but keeps the raw value, so 12.36 stays stored and reads
    /// back as 12.4.
    /// </summary>
    public float Wattage { get => MathF.Round(wattage, 1); set => wattage = value; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Setting the current value again raises no event.
            if (_isActive != value)
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
    }

    public CandelaData CandelaData { get; set; }

    public double? TotalLumens { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
