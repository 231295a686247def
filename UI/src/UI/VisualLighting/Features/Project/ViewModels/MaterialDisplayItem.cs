/*
 * Holds one material's editable color, reflectance and transmittance as bindable values and tells
 * whether they differ from stored originals. Each setter raises notices for the derived IsModified
 * and IsResetVisible flags only when its own value really changes, so bound views refresh the
 * reset control. IsModified compares RGB channels first, then parses the two text fields with
 * invariant culture against a small tolerance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;

using OperationCanceledException = System.OperationCanceledException;

namespace UI.VisualLighting.Features.Project.ViewModels;

public partial class MaterialDisplayItem : ObservableObject
{
    public SolidColorBrush ColorBrush
    {
        get => _colorBrush;
        set
        {
            // SetProperty returns false when the value is unchanged, so the derived flags are not
            // re-raised needlessly.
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
            // IsModified never reads this flag, yet a change still notifies IsResetVisible.
            if (SetProperty(ref _hasWarpMaterial, value))
            {
                OnPropertyChanged(nameof(IsResetVisible));
            }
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
    /// Setting this raises no IsModified notice; the comparison reads the Transmittance text
    /// instead.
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
            if (ColorBrush != null && OriginalColorBrush != null)
            {
                Color currentColor = ColorBrush.Color;
                Color originalColor = OriginalColorBrush.Color;
                // Alpha is ignored, so the same color at a different opacity counts as unmodified.
                if (currentColor.R != originalColor.R || currentColor.G != originalColor.G || currentColor.B != originalColor.B)
                {
                    return true;
                }
            }

            // Text that fails to parse, such as empty input, never counts as a change; with
            // original 0.5, "0.5004" is unmodified and "0.501" is modified.
            if (double.TryParse(Reflectance, NumberStyles.Any, CultureInfo.InvariantCulture, out double currentRefl) &&
                Math.Abs(currentRefl - OriginalReflectanceValue) > 0.0005)
            {
                return true;
            }

            // A missing original transmittance is compared as 0, so "0" counts as unmodified.
            if (double.TryParse(Transmittance, NumberStyles.Any, CultureInfo.InvariantCulture, out double currentTrans) &&
                Math.Abs(currentTrans - (OriginalTransmittanceValue ?? 0)) > 0.0005)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Being derived, this flag gets no notice of its own; each setter raises it explicitly.
    /// </summary>
    public bool IsResetVisible => IsModified;
}
