using Prism.Mvvm;

namespace UIToolbars.PanelHost;

/// <summary>
/// Describes a single tab within an <see cref="PanelHostViewModel"/>.
/// </summary>
public class PanelTabDefinition : BindableBase
{
    /// <summary>
    /// New tabs start visible.
    /// </summary>
    private bool _isVisible = true;
    private bool _isActive;
    private string? _badgeText;
    private string _label = string.Empty;

    // ── Immutable configuration (set at construction, never mutated) ──────────

    /// <summary>Navigation target passed to <c>RequestNavigate()</c>.
    /// Corresponds to the view type name registered with Prism.</summary>
    public string NavigationTarget { get; init; } = string.Empty;

    /// <summary>Invariant icon key for the tab.
    /// <c>null</c> means no icon — the tab renders as text-only.</summary>
    public string? IconKey { get; init; }

    /// <summary>Automation ID applied to the tab button.</summary>
    public string AutomationId { get; init; } = string.Empty;

    /// <summary>Image size in pixels. <c>0</c> omits image sizing (text-only tabs).</summary>
    public int ImageSize { get; init; }

    /// <summary>When <c>true</c>, this tab represents the CmdProps command panel;
    /// it is skipped when picking the default landing tab.</summary>
    public bool IsCmdPropsTab { get; init; }

    /// <summary>When <c>true</c>, this tab displays audit count badges.</summary>
    public bool ReceivesAuditBadge { get; init; }

    // ── Mutable state ────────────────────────────────────────────────────────

    /// <summary>Whether the tab is shown.</summary>
    /// <remarks><c>false</c> hides the tab via data trigger. </remarks>
    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public string Label
    {
        get => _label;
        set
        {
            // DisplayLabel falls back to Label, so a label change must also refresh DisplayLabel.
            // SetProperty returns true only on a real change.
            if (SetProperty(ref _label, value))
                RaisePropertyChanged(nameof(DisplayLabel));
        }
    }

    /// <summary><c>true</c> while Prism reports this tab's view in <c>ActiveViews</c>.</summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // IsActiveTag is computed, so it needs its own notification whenever IsActive actually
            // changes.
            if (SetProperty(ref _isActive, value))
                RaisePropertyChanged(nameof(IsActiveTag));
        }
    }

    /// <summary>Mirrors <see cref="IsActive"/> as a lowercase <c>"true"</c>/<c>"false"</c>
    /// string for UI automation.</summary>
    public string IsActiveTag => _isActive ? "true" : "false";

    /// <summary>Tab-specific badge text (e.g. audit error/warning counts).
    /// <c>null</c> shows the plain label.</summary>
    public string? BadgeText
    {
        get => _badgeText;
        set
        {
            // Only null falls back to Label. An empty badge string replaces the label with blank
            // text.
            if (SetProperty(ref _badgeText, value))
                RaisePropertyChanged(nameof(DisplayLabel));
        }
    }

    /// <summary>Display text for the tab button: the badge text when set, otherwise the label.</summary>
    public string DisplayLabel =>
        BadgeText ?? Label;
}
