using System.Globalization;
using System.Text.RegularExpressions;

namespace UICore;

/// <summary>
/// Reads the engine's progress lines as the bridge sends them:
/// "Engine Status Code: 3 Progress: 42 Message: Calculating grids".
/// </summary>
public static class EngineStatusParse
{
    private static readonly Regex ProgressPattern = new(@"Progress:\s*(-?\d+)", RegexOptions.IgnoreCase);
    private static readonly Regex MessagePattern = new(@"Message:\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>The progress percentage, or -1 when the line holds none.</summary>
    public static int ParseProgess(string line)
    {
        if (string.IsNullOrEmpty(line)) return -1;
        var m = ProgressPattern.Match(line);
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : -1;
    }

    /// <summary>The message part of the line, or the whole line trimmed when it has no message part.</summary>
    public static string ParseStatus(string line)
    {
        if (string.IsNullOrEmpty(line)) return string.Empty;
        var m = MessagePattern.Match(line);
        return (m.Success ? m.Groups[1].Value : line).Trim();
    }
}
