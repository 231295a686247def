/*
 * Holds the editable color, reflectance and transmittance of a material row and works out whether
 * they differ from the stored originals. IsModified and IsResetVisible are computed rather than
 * stored, so a setter that changes an editable value also raises change notifications for them;
 * otherwise bound controls such as a reset button would not refresh. IsModified compares the RGB
 * channels and parses the text values with invariant culture, using a tolerance of 0.0005.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using System.Globalization;
using System.Windows.Media;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Represents a material row on the materials page.
/// </summary>
public partial class MaterialDisplayItem : ObservableObject
{
    public SolidColorBrush ColorBrush
    {
        get => _colorBrush;
        set
        {
            // SetProperty returns true only when the value actually changed, after it has raised
            // ColorBrush's own notification, so setting the same brush again notifies nothing.
            if (SetProperty(ref _colorBrush, value))
            {
                OnPropertyChanged(nameof(IsModified));
                OnPropertyChanged(nameof(IsResetVisible));
            }
        }
    }

    public bool HasWarpMaterial
    {
        get => _hasWarpMaterial;
        set
        {
            if (SetProperty(ref _hasWarpMaterial, value))
                OnPropertyChanged(nameof(IsResetVisible));
        }
    }

    public string Reflectance
    {
        get => _reflectance;
        set
        {
            if (SetProperty(ref _reflectance, value))
            {
                OnPropertyChanged(nameof(IsModified));
                OnPropertyChanged(nameof(IsResetVisible));
            }
        }
    }

    public string Transmittance
    {
        get => _transmittance;
        set
        {
            if (SetProperty(ref _transmittance, value))
            {
                OnPropertyChanged(nameof(IsModified));
                OnPropertyChanged(nameof(IsResetVisible));
            }
        }
    }

    /// <summary>
    /// Setting this notifies only for itself; IsModified reads the Transmittance text, not this
    /// value.
    /// </summary>
    public double? TransmittanceValue
    {
        get => _transmittanceValue;
        set => SetProperty(ref _transmittanceValue, value);
    }

    public bool IsModified
    {
        get
        {
            // Only R, G and B are compared, so a brush that differs only in alpha counts as
            // unmodified; a null brush on either side skips the color check.
            if (ColorBrush != null && OriginalColorBrush != null)
            {
                var currentColor = ColorBrush.Color;
                var originalColor = OriginalColorBrush.Color;
                if (currentColor.R != originalColor.R ||
                    currentColor.G != originalColor.G ||
                    currentColor.B != originalColor.B)
                    return true;
            }

            // Text that does not parse, such as an empty string, is not treated as a change for
            // this field; invariant culture means the decimal separator is always "." whatever the
            // user's locale.
            if (double.TryParse(Reflectance, NumberStyles.Any, CultureInfo.InvariantCulture, out var r))
            {
                // Example: with an original of 0.5, "0.5004" differs by 0.0004 and is unmodified,
                // while "0.501" differs by 0.001 and is modified.
                if (System.Math.Abs(r - OriginalReflectanceValue) > 0.0005)
                    return true;
            }

            if (double.TryParse(Transmittance, NumberStyles.Any, CultureInfo.InvariantCulture, out var t))
            {
                // A missing original transmittance is compared as 0, so the text "0" counts as
                // unmodified against it.
                var orig = OriginalTransmittanceValue ?? 0.0;
                if (System.Math.Abs(t - orig) > 0.0005)
                    return true;
            }

            return false;
        }
    }

    public bool IsResetVisible => IsModified;
}
