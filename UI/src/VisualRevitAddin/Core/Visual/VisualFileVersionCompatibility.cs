using System;

namespace VisualRevitAddin.Core.Visual
{
    /// <summary>
    /// The verdict of reading a Visual file's stored version text: whether it is supported,
    /// the version text that was tested, and whether the file carried a readable version at all.
    /// </summary>
    public readonly record struct VisualFileVersionVerdict(bool IsSupported,
        string? EffectiveVersionText, bool WasStamped);

    /// <summary>
    /// Pure compatibility gate for Visual files: stored version text in, a verdict out,
    /// with no Revit or file-system access beyond the injected support test.
    /// </summary>
    public static class VisualFileVersionCompatibility
    {
        /// <summary>
        /// Evaluates the stored version text of a Visual file. When <paramref name="storedText"/>
        /// is missing or unreadable, <see cref="VisualFileVersionStamp.Default"/> is tested instead.
        /// <paramref name="isSupported"/> decides whether a version text is supported.
        /// </summary>
        public static VisualFileVersionVerdict Evaluate(string? storedText,
            Func<string, bool> isSupported)
        {
            // Checked up front, so a null delegate throws even when the stored text is unstamped.
            if (isSupported == null) throw new ArgumentNullException(nameof(isSupported));
            Version? parsed = VisualFileVersionStamp.Parse(storedText);
            // Null, empty and unparseable text all count as unstamped.
            bool wasStamped = parsed != null;
            // Stamped text is tested exactly as stored; only the fallback is formatted, giving
            // "3.1.0".
            string effectiveText = wasStamped ? storedText! : VisualFileVersionStamp.Default.ToString();
            return new VisualFileVersionVerdict(isSupported(effectiveText), effectiveText, wasStamped);
        }
    }
}
