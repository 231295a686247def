/*
 * Reads a stored settings text as an element id, or -1 when the text does not parse.
 */
using System.Globalization;

namespace UI.VisualLighting.Services;

/// <summary>A settings value holding an element id.</summary>
public sealed class LongStateMbr : StateMbr
{
    public long ElementIdValue { get; private set; } = -1;

    /// <summary>
    /// Invariant culture means the user's locale does not change how the number is parsed.
    /// </summary>
    internal override void Read(string text) =>
        ElementIdValue = long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : -1;
}
