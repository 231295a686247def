/*
 * Holds one editable material row for a WPF grid, raising PropertyChanged so bound cells refresh.
 * Label, Reflectance, Transmittance and Diffuse notify only when the value actually changes, while
 * Color, Surfaces and Area notify on every assignment. Brush, HasWarnings and CanEditTransmittance
 * are not stored but computed from the current fields on each read.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;

namespace UIToolbars.MaterialSchedule;

/// <summary>
/// One row in the MaterialSchedule DataGrid — an editable material row bound to the schedule.
///
/// <para>
/// Implements <see cref="INotifyPropertyChanged"/> directly rather
/// than via BindableNaviableBase / BindableStandardBase — this type lives at the
/// schedule-row level where DataGrid two-way binding plus computed visibility
/// (HasWarnings) just needs PropertyChanged.
/// </para>
/// </summary>
internal class MaterialData : INotifyPropertyChanged
{
    private string _label = string.Empty;
    private Color color = Color.White;
    private float surfaces = 0.0f;
    private float area = 0.0f;
    private int _reflectance = 0;
    private int _transmittance = 0;
    private bool _diffuse = false;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills propertyName with the calling member's name, so setters call
    /// OnPropertyChanged() with no argument; e.g. the Label setter raises "Label".
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public Guid Id { get; set; } = Guid.Empty;
    public string Category { get; set; } = string.Empty;

    public string Label
    {
        get => _label;
        set 
        {
            // String inequality compares content, so assigning the same text again raises no
            // event.
            if(_label != value)
            {
                _label = value;
                OnPropertyChanged();
            }
        }
    }

    public Color Color
    {
        get => color;
        set
        {
            // There is no equality check here, so assigning the current colour still raises Color.
            color = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Swatch brush of the material's colour, for display only.
    /// </summary>
    public System.Windows.Media.Brush Brush =>
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));

    public float Surfaces
    {
        get => surfaces;
        set
        {
            surfaces = value;
            OnPropertyChanged();
        }
    }

    public float Area
    {
        get => area;
        set
        {
            area = value;
            OnPropertyChanged();
        }
    }

    public int Reflectance
    {
        get => _reflectance;
        set 
        {
            if(_reflectance != value)
            {
                _reflectance = value;
                OnPropertyChanged();
            }
        }
    }

    public int Transmittance
    {
        get => _transmittance;
        set 
        {
            if(_transmittance != value)
            {
                _transmittance = value;
                OnPropertyChanged();
            }
        }
    }

    public bool Diffuse
    {
        get => _diffuse;
        set 
        {
            if(_diffuse != value)
            {
                _diffuse = value;
                OnPropertyChanged();
            }
        }
    }

    public bool UserDefined { get; set; } = false;
    /// <summary>
    /// Collapsed when Warnings is null or empty, Visible for one or more results; e.g. a list
    /// holding two audit results gives Visible.
    /// </summary>
    public Visibility HasWarnings => Warnings == null || Warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

    public List<DomainData.Entity.Audit.IAuditResult>? Warnings { get; set; }

    /// <summary>
    /// True for a user-defined row, or for any row whose Transmittance is above zero; e.g. a
    /// non-user row at 0 is locked, and at 15 it is editable.
    /// </summary>
    public bool CanEditTransmittance => UserDefined || Transmittance > 0;
}
