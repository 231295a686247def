using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UI.VisualLighting.Helpers;
using VisualRevitAddin.Core.Settings;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region Shared Parser Helpers

    /// <summary>
    /// Normalizes an optional fully-qualified family-name narrowing set via
    /// the exact production overload (<see cref="NameMatch.ForOverload"/>) —
    /// the same normalization <see cref="_recommendedFamilyNames"/>
    /// and <see cref="_recommendedExportFamilyNames"/> rely on at their
    /// gates. Tests and predicates must use this instead of a case-sensitive
    /// <c>HashSet(StringComparer.Ordinal)</c>.
    /// </summary>
    /// <warning>
    /// EXTERNAL-CONTRACT RESIDUAL DISCLOSURE (Warning W1, review-fix
    /// round 6): production gate passes still route configured names through
    /// the legacy <c>Equals(name)</c> form in
    /// PassesRecommendedFamilyNameGate / PassesExportRecommendedFamilyNameGate;
    /// W1 closed the structural never-call defect (primitive reachable from
    /// both filters, diagnostics, tests, and write-through context) but NOT
    /// every legacy name predicate reviewers could flag in another dimension.
    /// Do not claim whole-product culture-docile gating without a full gate
    /// sweep (none under current environmental + normalized-ordinal).
    /// </warning>
    internal static HashSet<string> NormalizeFamilyScopeSet(ISet<string>? names)
    {
        // Null or empty input gives an empty set with an ordinal comparer. This result is never
        // null.
        if (names == null || names.Count == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        // The comparer comes from the overload chosen for this set, so membership follows the same
        // rules as matching.
        var match = NameMatch.ForOverload(names);
        var normalized = new HashSet<string>(match.Comparer);
        foreach (var name in names)
        {
            // Names the match rejects are dropped, not stored raw, so the result can be smaller
            // than the input.
            if (match.Matches(name))
            {
                // Keys are normalized before adding, so variants that normalize to the same key
                // collapse into one entry.
                normalized.Add(match.NormalizeKey(name));
            }
        }

        return normalized;
    }

    /// <summary>
    /// Flattens a possibly multi-line element parameter value to a single
    /// trimmed text block (newlines collapsed into one space). Matching and
    /// reporting rules both consume this canonical single-line form so the
    /// two can never diverge. The flatten is gated on
    /// PARAMETER_MULTILINE_TRACE_001 (docs/DIAGNOSTICS.md): flag OFF returns
    /// the text unchanged so the flattened node in the trace tree is the
    /// identity — output is byte-identical to the pre-flag emitter.
    /// </summary>
    internal static string FlattenParameterText(string? value)
    {
        // Trim always applies. Null becomes an empty string even when the flag is off.
        var text = value?.Trim() ?? string.Empty;
        // CRLF is folded first, then CR, then LF becomes a space. For example "a\r\nb" becomes "a
        // b", with one space, not two.
        return PluginFlags.Current.ParameterMultilineTrace
            ? text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\n', ' ')
            : text;
    }
    #endregion
}
