/*
 * Holds one lighting fixture row for a WPF list. Names, counts and flags come in through
 * properties, and read-only properties derive the checkbox state, status text, icon and count text
 * from them. The setters of the counts and flags raise change notifications for the derived
 * properties that read them, so bound controls refresh. InstanceCount bounds
 * DemolishedInstanceCount, which IsDemolished drives. The checkbox does not change counts itself;
 * it raises DemolishToggleRequested so a handler can apply the change.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.Models;

public sealed partial class LightingFixtureItem : ObservableObject
{
    /// <summary>
    /// Plain auto-properties like these raise no change notification when set.
    /// </summary>
    public string FamilyName { get; set; } = "";
    public string TypeName { get; set; } = "";

    public string VlLabel
    {
        get;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications fire only on a real change. Null is stored as an empty string.
            if (!SetProperty(ref field, value ?? ""))
                return;
            OnPropertyChanged(nameof(DisplayLabel));
            OnPropertyChanged(nameof(HasVlLabel));
        }
    } = "";

    public float? Llf { get; set; }

    public int InstanceCount
    {
        get;
        set
        {
            // Negative counts are stored as zero.
            int normalized = Math.Max(0, value);
            if (!SetProperty(ref field, normalized))
                return;
            // Lowering the total below the demolished count clamps that count, e.g. 5 with 3
            // demolished set to 2 leaves 2 demolished. That setter raises these dependent
            // notifications itself, so returning here avoids raising them twice.
            if (DemolishedInstanceCount > normalized)
            {
                DemolishedInstanceCount = normalized;
                return;
            }
            OnPropertyChanged(nameof(IsDemolished));
            OnPropertyChanged(nameof(FixtureCheckState));
            OnPropertyChanged(nameof(ShowCountLabel));
            OnPropertyChanged(nameof(CountLabel));
            OnPropertyChanged(nameof(CanMarkDemolished));
            OnPropertyChanged(nameof(CanMarkUndemolished));
        }
    }

    public Guid? VlGuid { get; set; }
    public string? DemolishedPhaseName
    {
        get;
        set
        {
            // The equality check is written out so that Changing events for the name and every
            // dependent property fire before the field is written, and Changed events after.
            if (!EqualityComparer<string?>.Default.Equals(field, value))
            {
                OnPropertyChanging();
                OnPropertyChanging(nameof(IsDemolished));
                OnPropertyChanging(nameof(FixtureCheckState));
                OnPropertyChanging(nameof(ShowCountLabel));
                OnPropertyChanging(nameof(CountLabel));
                OnPropertyChanging(nameof(StatusLabel));
                OnPropertyChanging(nameof(StatusIconSymbol));
                OnPropertyChanging(nameof(CanMarkDemolished));
                OnPropertyChanging(nameof(CanMarkUndemolished));
                OnPropertyChanging(nameof(DemolishLabel));
                OnPropertyChanging(nameof(UndemolishLabel));
                field = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsDemolished));
                OnPropertyChanged(nameof(FixtureCheckState));
                OnPropertyChanged(nameof(ShowCountLabel));
                OnPropertyChanged(nameof(CountLabel));
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(StatusIconSymbol));
                OnPropertyChanged(nameof(CanMarkDemolished));
                OnPropertyChanged(nameof(CanMarkUndemolished));
                OnPropertyChanged(nameof(DemolishLabel));
                OnPropertyChanged(nameof(UndemolishLabel));
            }
        }
    }
    public bool CanExportDefinitionWithoutInstances
    {
        get;
        set;
    }

    public bool IsReplacedRevitDefinition { get; set; }
    public IReadOnlyList<string> SceneNames { get; set; } = Array.Empty<string>();
    public System.Windows.Media.Color SymbolColor { get; set; } = System.Windows.Media.Color.FromRgb(0x0E, 0x8E, 0xCF);
    public long? FamilyTypeId { get; set; }
    /// <summary>
    /// Whether a type id is present decides this flag, and the CanToggle and CanMark gates below
    /// depend on it.
    /// </summary>
    public bool HasRevitInstances => FamilyTypeId.HasValue;

    /// <summary>
    /// When demolish phasing is off, demolished instances are excluded instead of phased.
    /// </summary>
    public bool IsPhasingEnabled
    {
        get;
        set;
    } = true;

    public int DemolishedInstanceCount
    {
        get;
        set
        {
            // Clamped into 0..InstanceCount using the current total; e.g. with InstanceCount 4,
            // setting 7 stores 4 and setting -2 stores 0. When loading both counts, set
            // InstanceCount first.
            int normalized = Math.Max(0, Math.Min(value, InstanceCount));
            if (!SetProperty(ref field, normalized))
                return;
            OnPropertyChanged(nameof(IsDemolished));
            OnPropertyChanged(nameof(FixtureCheckState));
            OnPropertyChanged(nameof(ShowCountLabel));
            OnPropertyChanged(nameof(CountLabel));
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(StatusIconSymbol));
            OnPropertyChanged(nameof(CanMarkDemolished));
            OnPropertyChanged(nameof(CanMarkUndemolished));
            OnPropertyChanged(nameof(DemolishLabel));
            OnPropertyChanged(nameof(UndemolishLabel));
        }
    }

    /// <summary>
    /// A fixture with zero instances is never demolished, even though 0 &gt;= 0.
    /// </summary>
    /// <summary>
    /// All instances demolished. Setting it marks every instance demolished (or none), as the row is
    /// updated before the host confirms the change.
    /// </summary>
    public bool IsDemolished
    {
        get => InstanceCount > 0 && DemolishedInstanceCount >= InstanceCount;
        // Writes go through DemolishedInstanceCount, so its clamping and notifications apply;
        // setting true on a fixture with no instances stores 0.
        set => DemolishedInstanceCount = value ? InstanceCount : 0;
    }

    /// <summary>
    /// The toolkit source generator emits this property's body, and each attribute adds a change
    /// notification for the named derived property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    [NotifyPropertyChangedFor(nameof(StatusIconSymbol))]
    public partial bool IsReplaced { get; set; }

    public bool IsReplacementSourceDefinition
    {
        get;
        set => SetProperty(ref field, value);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    [NotifyPropertyChangedFor(nameof(StatusIconSymbol))]
    [NotifyPropertyChangedFor(nameof(ShowCountLabel))]
    [NotifyPropertyChangedFor(nameof(CountLabel))]
    [NotifyPropertyChangedFor(nameof(FixtureCheckState))]
    [NotifyPropertyChangedFor(nameof(CanToggleDemolished))]
    [NotifyPropertyChangedFor(nameof(CanMarkDemolished))]
    public partial bool IsOutOfBounds { get; set; }

    /// <summary>
    /// The count text is hidden whenever a status label takes its place.
    /// </summary>
    public bool ShowCountLabel => !IsDemolished && !IsReplaced && !IsOutOfBounds;

    /// <summary>
    /// Replaced takes precedence over Out of Bounds, which takes precedence over the demolish
    /// wording. StatusIconSymbol follows the same order.
    /// </summary>
    public string StatusLabel => IsReplaced ? "Replaced" : (IsOutOfBounds ? "Out of Bounds" : (IsPhasingEnabled ? "Demolished" : "Excluded"));
    public SymbolRegular StatusIconSymbol => IsReplaced
        ? SymbolRegular.ArrowRepeatAll24
        : IsOutOfBounds
            ? SymbolRegular.LocationOff24
            : SymbolRegular.Delete24;

    /// <summary>
    /// Event raised when the demolish checkbox needs to be toggled by user action.
    /// Parameter indicates the target demolished state (true = demolish, false = undemolish).
    /// </summary>
    public event Action<LightingFixtureItem, bool>? DemolishToggleRequested;

    /// <summary>
    /// Binds to the master demolish toggle checkbox in the UI.
    /// Setter raises <see cref="DemolishToggleRequested"/>.
    /// </summary>
    public bool? FixtureCheckState
    {
        // Three states: false when out of bounds or all demolished, null (indeterminate) when some
        // but not all are demolished, and true when none are. For example, 5 instances with 2
        // demolished gives null.
        get => IsOutOfBounds || IsDemolished ? false : DemolishedInstanceCount > 0 ? null : true;
        set
        {
            // Only forwards a request and stores nothing, so the getter reports the old state
            // until a handler changes the counts. Checking (true) asks for undemolish, clearing
            // asks for demolish, and null is ignored.
            if (value.HasValue)
                DemolishToggleRequested?.Invoke(this, !value.Value);
        }
    }

    /// <summary>
    /// The label is shown in preference to the family name as the label on the checkbox in the UI
    /// </summary>
    public string DisplayLabel => !string.IsNullOrWhiteSpace(VlLabel) ? VlLabel : FamilyName;

    public string CountLabel
    {
        get
        {
            // A fully demolished row shows only the status word, never numbers.
            if (IsDemolished)
                return IsPhasingEnabled ? "Demolished" : "Excluded";

            // Live count is total minus demolished, floored at zero. For example, 5 total with 2
            // demolished and phasing on gives "3 instances, 2 demolished"; a live count of exactly
            // 1 drops the plural s.
            int liveCount = Math.Max(InstanceCount - DemolishedInstanceCount, 0);
            string total = $"{liveCount} instance{(liveCount != 1 ? "s" : "")}";
            string demolishedLabel = IsPhasingEnabled ? "demolished" : "excluded";
            string breakdown = DemolishedInstanceCount > 0
                ? $"{total}, {DemolishedInstanceCount} {demolishedLabel}"
                : total;
            // The in-view form replaces the breakdown only when fewer live instances lie in view
            // bounds and none are demolished. For example, 5 instances with 2 in bounds gives "2
            // of 5 instances".
            if (ViewBoundsInBoundsCount.HasValue
                && ViewBoundsInBoundsCount.Value < liveCount
                && DemolishedInstanceCount == 0)
            {
                int inBounds = ViewBoundsInBoundsCount.Value;
                return $"{inBounds} of {liveCount} instance{(liveCount != 1 ? "s" : "")}";
            }

            return breakdown;
        }
    }

    /// <summary>
    /// Two decimals, e.g. 0.8 shows as "LLF 0.80"; empty when no factor is set.
    /// </summary>
    public string LlfLabel => Llf.HasValue ? $"LLF {Llf.Value:F2}" : "";

    public bool HasVlLabel => !string.IsNullOrWhiteSpace(VlLabel);

    public bool HasFamilyImage => FamilyImage != null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountLabel))]
    public partial int? ViewBoundsInBoundsCount { get; set; } = null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FixtureCheckState))]
    [NotifyPropertyChangedFor(nameof(ShowCountLabel))]
    [NotifyPropertyChangedFor(nameof(CountLabel))]
    public partial bool IsVisible { get; set; } = true;

    [ObservableProperty]
    public partial string ReplacementSortLabel { get; set; } = "";

    public System.Windows.Media.Imaging.BitmapSource? FamilyImage { get; set; }

    public bool HasIesPhotometry { get; set; } = true;

    /// <summary>
    /// Compared ignoring case, so "Downlight" and "downlight" count as the same name.
    /// </summary>
    public bool HasDistinctTypeName => !string.Equals(TypeName, FamilyName, StringComparison.OrdinalIgnoreCase);
    public bool CanToggleDemolished => HasRevitInstances && !IsOutOfBounds;
    /// <summary>
    /// A fixture can be marked demolished only if it has host instances, is not already fully
    /// demolished and is in bounds.
    /// </summary>
    public bool CanMarkDemolished => HasRevitInstances && !IsDemolished && !IsOutOfBounds;
    public bool CanMarkUndemolished => HasRevitInstances && IsDemolished;

    /// <summary>
    /// Register name for context menu actions ("Demolish" / "Exclude" with phasing off).
    /// </summary>
    public string DemolishLabel => $"{(IsPhasingEnabled ? "Demolish" : "Exclude")} {FamilyName}";

    /// <summary>
    /// Register name for context menu actions ("Undemolish" / "Include" with phasing off).
    /// </summary>
    public string UndemolishLabel => $"{(IsPhasingEnabled ? "Undemolish" : "Include")} {FamilyName}";
}
